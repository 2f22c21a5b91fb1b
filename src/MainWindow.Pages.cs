/*
 * Implements the page operations: rotating, deleting, inserting blank or file pages, splitting
 * into files, merging, and building a PDF from images. Most operations compute new bytes with
 * PdfOps and pass them to Commit with a status text and a page to show. Rotation instead swaps
 * _bytes and _eng in place, refreshes only the affected page views, and rerenders their thumbnails
 * through ThumbsRefresh. Thumbnails render on a background task that stops when its token is
 * cancelled or _eng is no longer the engine it started with. Split shows SplitDialog with preview
 * renderers, then writes each part into a chosen folder under a sanitized, de-duplicated name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Norsavio.Core;

namespace Norsavio;

public partial class MainWindow
{
    // ---------------- Drehen ----------------

    private void Drehen(int delta)
    {
        if (_bytes is null) return;
        var sel = SelectedPages();
        if (sel.Count == 0) return;

        byte[] nb;
        PdfEngine neng;
        try
        {
            // Rotate turns every selected index by delta degrees; the buttons pass −90 or 90.
            nb = PdfOps.Rotate(_bytes, sel, delta);
            neng = new PdfEngine(nb);               // neu PRÜFEN, ehe etwas zerstört wird
        }
        catch (Exception ex) { Info("Drehen nicht möglich: " + ex.Message); return; }

        // The history holds at most 50 states: the 51st push drops the oldest entry at index 0.
        _undo.Add(_bytes);
        if (_undo.Count > 50) _undo.RemoveAt(0);
        // A new edit makes any redone states meaningless, so the redo stack is emptied.
        _redo.Clear(); _dirty = true;

        _thumbCts?.Cancel();                        // alte Vorschau-Renderings ggü. dem alten Dokument ungültig
        // The old engine is disposed only after _eng points to the new one and the new page sizes
        // have been read from it.
        var old = _eng;
        _bytes = nb; _eng = neng;
        _selAnnot = null; _hoverBlock = null;
        foreach (int i in sel)
            if (i >= 0 && i < _pages.Count)
            {
                // A rotated page can report a different size, so the stored point size is
                // refreshed. Setting RenderedZoom and RenderedScale to −1 forces a rerender, and
                // the page's cached annotations and blocks are dropped.
                var (w, h) = _eng.PageSize(i); _pages[i].PtW = w; _pages[i].PtH = h;
                _pages[i].RenderedZoom = _pages[i].RenderedScale = -1; _annotCache.Remove(i); _blockCache.Remove(i);
            }
        old?.Dispose();

        UpdateTitle(); ApplySizes(); Pages.InvalidateMeasure();
        // Only selected pages lying between 200 units above the viewport and 400 below its bottom
        // are rendered at once; in single-page mode every selected page is. The rest are left to
        // RenderVisible.
        var top = Viewer.Offset.Y - 200; var bot = Viewer.Offset.Y + Viewer.Viewport.Height + 400;
        foreach (int i in sel)
            if (i >= 0 && i < _pages.Count) { var pv = _pages[i];
                if (!_singlePage) { if (pv.Root.Bounds.Bottom < top) continue; if (pv.Root.Bounds.Top > bot) continue; }
                RenderPageNow(pv); }
        ThumbsRefresh(sel);
        // Background priority makes RenderVisible run after higher-priority work such as the
        // layout invalidated above.
        Avalonia.Threading.Dispatcher.UIThread.Post(RenderVisible, Avalonia.Threading.DispatcherPriority.Background);
        Info($"{sel.Count} Seite(n) gedreht");
    }
    /// <summary>Vorschau der gedrehten Seiten neu rendern – sonst bleiben sie quer.</summary>
    private void ThumbsRefresh(IEnumerable<int> idx)
    {
        if (_eng is null) return;
        var list = new List<int>();
        // Out-of-range indexes are ignored, and duplicates are collapsed before any rendering.
        foreach (int i in idx) if (i >= 0 && i < _thumbImgs.Count && i < _pages.Count && !list.Contains(i)) list.Add(i);
        // Noch offene Vorschauen nachziehen (wurden übersprungen/abgewürgt – keine weiße Leiste bleibt nach dem Drehen).
        for (int i = 0; i < _thumbImgs.Count && i < _pages.Count; i++)
            if (_thumbImgs[i].Source is null && !list.Contains(i)) list.Add(i);
        if (list.Count == 0) return;
        // The engine is captured so the task can compare it against _eng and notice a later swap.
        var eng = _eng; double k = DevScale;
        var sizes = new List<(int, int, int)>();
        foreach (int i in list)
        {
            // A page whose width is not known yet is skipped, which avoids dividing by zero below.
            var pv = _pages[i]; if (pv.PtW <= 0) continue;
            _thumbImgs[i].Height = 120.0 * pv.PtH / pv.PtW;
            // Thumbnails display 120 units wide and render 180 pixels wide times DevScale. For an
            // A4 page of 595×842 points at scale 1, the display height is about 169.8 and the
            // render is 180×255 pixels.
            sizes.Add((i, (int)Math.Max(1, Math.Round(180 * k)), (int)Math.Max(1, Math.Round(180 * pv.PtH / pv.PtW * k))));
        }
        // Cancelling the previous run stops it from posting stale images over the new ones.
        _thumbCts?.Cancel();
        var cts = _thumbCts = new CancellationTokenSource();
        var ct = cts.Token;
        _ = Task.Run(() =>
        {
            foreach (var (i, w, hh) in sizes)
            {
                // Checked before every page, so a newer refresh or rotation ends this loop early.
                if (ct.IsCancellationRequested || !ReferenceEquals(eng, _eng)) return;
                byte[] px;
                // A page that fails to render keeps its previous image.
                try { px = eng.Render(i, w, hh); } catch { continue; }
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // Checked again on the UI thread, because the state can change between posting
                    // and running.
                    if (ct.IsCancellationRequested || !ReferenceEquals(eng, _eng)) return;
                    try { _thumbImgs[i].Source = ToBitmap(px, w, hh); } catch { }
                }, Avalonia.Threading.DispatcherPriority.Background);
                System.Threading.Thread.Sleep(2);
            }
        });
    }
    private void RotL_Click(object? s, RoutedEventArgs e) => Drehen(-90);
    private void RotR_Click(object? s, RoutedEventArgs e) => Drehen(90);

    // ---------------- Seiten ----------------

    private async void Del_Click(object? s, RoutedEventArgs e)
    {
        if (_bytes is null) return;
        var sel = SelectedPages();
        // Selecting every page is refused, because at least one page must remain.
        if (sel.Count >= _pages.Count) { await Dialogs.Message(this, "Nicht möglich", "Es muss mindestens eine Seite übrig bleiben."); return; }
        // The page shown afterwards is the one before the first deleted page, clamped at 0:
        // deleting from index 5 shows 4, and deleting from 0 shows 0.
        try { Commit(PdfOps.Delete(_bytes, sel), $"{sel.Count} Seite(n) gelöscht", Math.Max(0, sel[0] - 1)); }
        catch (Exception ex) { await Error(ex); }
    }
    private void InsBlank_Click(object? s, RoutedEventArgs e)
    {
        if (_bytes is null) return;
        int at = CurrentPage() + 1;
        Commit(PdfOps.InsertBlank(_bytes, at), "Leere Seite eingefügt", at);
    }
    private async void InsFile_Click(object? s, RoutedEventArgs e)
    {
        if (_bytes is null) return;
        var files = await PickFiles("Seiten einfügen aus …", true, PdfType);
        if (files.Count == 0) return;
        try
        {
            int at = CurrentPage() + 1; var cur = _bytes;
            foreach (var f in files)
            {
                var b = await File.ReadAllBytesAsync(f);
                int n = new PdfEngine(b).PageCount;
                // Each file is inserted at 'at', which then advances by that file's page count, so
                // files keep their pick order. With current page 2, a 4-page file fills 3–6 and
                // the next file starts at 7.
                cur = PdfOps.Insert(cur, b, at); at += n;
            }
            // The view lands on the first inserted page.
            Commit(cur, $"{files.Count} Datei(en) eingefügt", CurrentPage() + 1);
        }
        catch (Exception ex) { await Error(ex); }
    }

    private Bitmap? SplitThumb(int i)
    {
        // Width follows the page's aspect ratio at a height of 280, with a minimum of 1: a 595×842
        // page renders at 197×280. Any failure yields null.
        try { var (pw, ph) = _eng!.PageSize(i); int h = 280, w = Math.Max(1, (int)(h * pw / ph)); return ToBitmap(_eng.Render(i, w, h), w, h); }
        catch { return null; }
    }
    private Bitmap? SplitGross(int i)
    {
        // Same as SplitThumb but at a height of 1500, for the large preview.
        try { var (pw, ph) = _eng!.PageSize(i); int h = 1500, w = Math.Max(1, (int)(h * pw / ph));
            return ToBitmap(_eng.Render(i, w, h), w, h); }
        catch { return null; }
    }
    private static string SafeName(string n)
    {
        // Replaces the platform's invalid characters and the listed ones with '_', then trims
        // spaces and trailing dots. For example, "Q1: Bericht." becomes "Q1_ Bericht".
        foreach (char c in Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }))
            n = n.Replace(c, '_');
        return n.Trim().TrimEnd('.');
    }
    /// <summary> Das Dokument, das der Werkzeug-Bereich **gerade zeigt**. </summary>
    private DocState? AngezeigtesDokument()
    {
        var cur = _cur;
        // Returns _cur whenever it holds bytes, and null otherwise.
        if (cur?.Bytes is null) return null;
        if (_bytes != cur.Bytes) return cur;
        return cur;
    }

    /// <summary> PDF in Teile trennen. Die Seitenspanne gibt der Sortierer her (Unterbrecher = 1 Teil).
    /// Dort umbenennen und den Ordner wählen ist hier der ganze Rest. </summary>
    private async void Split_Click(object? s, RoutedEventArgs e)
    {
        var doc  = AngezeigtesDokument();
        // Without a displayed document, the loaded bytes and path are used instead.
        var bytes = doc?.Bytes ?? _bytes;
        if (bytes is null) return;
        var path = doc?.Path ?? _path;
        string baseName = Path.GetFileNameWithoutExtension(path ?? "Dokument");

        List<int>? starts = null; Dictionary<int, string>? names = null;
        // NORSAVIO_SPLIT holds "starts|names": 1-based start pages separated by commas, then
        // optional names by part index; empty names are skipped.
        string? lastStarts = Environment.GetEnvironmentVariable("NORSAVIO_SPLIT");
        if (!string.IsNullOrEmpty(lastStarts))
        {
            var parts = lastStarts.Split('|');
            // For example, "1,4,9" yields 0-based starts 0, 3 and 8.
            starts = parts[0].Split(',').Select(x => int.Parse(x) - 1).ToList();      // 1-basiert → Seitenzahl
            if (parts.Length > 1)
            {
                names = new Dictionary<int, string>();
                var nm = parts[1].Split(',');
                for (int j = 0; j < nm.Length; j++)
                    if (nm[j].Length > 0) names[j] = nm[j];
            }
        }

        // Im Werkzeug liegt derselbe Engine schon offen – der wird wiederverwendet, statt ein zweites
        // Mal dasselbe Dokument zu parsen.
        var own = _eng is not null && _bytes == bytes ? null : new PdfEngine(bytes);
        var eng = own ?? _eng!;
        int n = eng.PageCount;
        Func<int, Avalonia.Media.Imaging.Bitmap?> preview;   // klein – die Seitenwahl hält viele gleichzeitig
        Func<int, Avalonia.Media.Imaging.Bitmap?> full;      // groß – die Vorschau, die es zu lesen gilt
        // When _eng is reused, the member renderers draw from it. Otherwise the lambdas capture
        // the temporary engine and use the same 280 and 1500 heights.
        if (own is null)
        {
            preview = SplitThumb;
            full    = SplitGross;
        }
        else
        {
            preview = i => { try { var (pw, ph) = eng.PageSize(i); int h = 280,  w = Math.Max(1, (int)(h * pw / ph)); return ToBitmap(eng.Render(i, w, h),  w, h); } catch { return null; } };
            full    = i => { try { var (pw, ph) = eng.PageSize(i); int hh = 1500, w = Math.Max(1, (int)(hh * pw / ph)); return ToBitmap(eng.Render(i, w, hh), w, hh); } catch { return null; } };
        }
        List<SplitDialog.Part>? parts2;
        try { parts2 = await SplitDialog.Show(this, n, preview, baseName, starts, names, full); }
        finally { own?.Dispose(); }
        // A null result means cancel; fewer than two parts means there is nothing to split.
        if (parts2 is null || parts2.Count < 2) return;

        try
        {
            var folder = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = L.T("Zielordner für die Teile") });
            var dir = folder.FirstOrDefault()?.TryGetLocalPath();
            if (dir is null) return;

            // Each part becomes one document covering its From–To range.
            var data = PdfOps.Split(bytes, parts2.Select(p => (p.From, p.To)).ToList());
            // Namen, die Windows verbietet, ersetzen; doppelte Namen durchnummerieren.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < data.Count; i++)
            {
                string nm = SafeName(parts2[i].Name ?? $"{baseName} – Teil {i + 1}");
                // If no name is given, or sanitizing leaves nothing (e.g. "..."), the default part
                // name is used.
                if (nm.Length == 0) nm = $"{baseName} – Teil {i + 1}";
                string userNm = nm; int dup = 2;
                // A name counts as taken if it was already written in this run (case-insensitive)
                // or exists in the folder. The suffix then counts up from 2, giving "Teil", "Teil
                // (2)", "Teil (3)".
                while (!used.Add(nm) || File.Exists(Path.Combine(dir, nm + ".pdf")))
                { nm = $"{userNm} ({dup})"; dup++; }
                await File.WriteAllBytesAsync(Path.Combine(dir, nm + ".pdf"), data[i]);
            }
            Info($"{data.Count} Teile gespeichert in {dir}");
        }
        catch (Exception ex) { await Error(ex); }
    }

    /// <summary> Mehrere PDFs auswählen und zusammenfügen. Ist ein Dokument offen, werden die Dateien
    /// daran angehängt; sonst entsteht aus ihnen ein neues Dokument. </summary>
    private async void MergeFiles_Click(object? s, RoutedEventArgs e)
    {
        var files = await PickFiles("PDFs zum Zusammenführen wählen (Reihenfolge = Auswahl)", true, PdfType);
        if (files.Count == 0) return;
        try
        {
            var docs = new List<byte[]>();
            // The open document goes first, so the picked files follow its pages.
            if (_bytes is not null) docs.Add(_bytes);
            foreach (var f in files) docs.Add(await File.ReadAllBytesAsync(f));    // je Quelle ein eigener Lesezugriff

            if (_bytes is null)                      // noch nichts offen → neues Dokument erwünscht
                NewDoc(PdfOps.Merge(docs), $"{files.Count} Dateien zusammengeführt – noch nicht gespeichert", null);
            else
                Commit(PdfOps.Merge(docs), $"{files.Count} Datei(en) angehängt", _pages.Count);
        }
        catch (Exception ex) { await Error(ex); }
    }

    private void MergeDuplex_Click(object? s, RoutedEventArgs e) => WinOpenDuplexPage();

    private async void FromImages_Click(object? s, RoutedEventArgs e)
    {
        // NORSAVIO_IMAGES, a list separated by '|', skips the picker.
        var envImg = Environment.GetEnvironmentVariable("NORSAVIO_IMAGES");
        var files = string.IsNullOrEmpty(envImg)
            ? await PickFiles("Bilder wählen", true, ImgType)
            : envImg!.Split('|').ToList();
        if (files.Count == 0) return;
        // The result opens as a new document without a path.
        try { var b = PdfOps.ImagesToPdf(files); NewDoc(b, $"PDF aus {files.Count} Bild(ern) erstellt – mit Speichern sichern", null); }
        catch (Exception ex) { await Error(ex); }
    }
}
