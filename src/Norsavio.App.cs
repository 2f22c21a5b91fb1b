/*
 * Handles the selection tool's work on annotations, opening files by drag and drop or from a
 * folder, and drawing the overlay canvas that sits over each rendered page. A press on an
 * annotation sets _selAnnot and _dragStart. Moving the pointer more than 3 px sets _dragging, and
 * DrawOverlay then moves the selection frame with the pointer. On release the pointer delta is
 * converted to PDF units, applied with Annots.Move and committed, and the annotation is then
 * looked up again by its index. Annotation lists are read once per page into _annotCache. Every
 * DrawOverlay call clears the page's overlay and rebuilds it from _hits2, _pendingRedact and
 * _selAnnot.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

using Avalonia.Rendering;
using Avalonia.Threading;
using Norsavio.Core;
using PDFiumCore;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Path = System.IO.Path;
using Rect = Avalonia.Rect;

namespace Norsavio;

public partial class MainWindow : Window
{
    // Bilder/Bildunterschriften/Callouts/Textbox mit dem Auswählen-Werkzeug bearbeiten
    void OpenAnnotMenu(PageView pv, AnnotInfo a)
    {
        // A new menu is built on each call. Only FreeText and Text annotations get the edit entry
        // and a separator, and only FreeText gets the font-size steps.
        var cm = new ContextMenu();
        // Schriftgröße nur für echte Textanmerkungen (FreeText/Text), nicht für
        // Bilder, Bildunterschriften oder Callouts, deren Rahmengröße sonst mitskaliert wurde
        if (a.Subtype == "FreeText" || a.Subtype == "Text")
        {
            var miEdit = new MenuItem { Header = a.Subtype == "Text" ? "Notiz _bearbeiten…" : "Text _bearbeiten…" };
            miEdit.Click += (_, _) => EditAnnotText(pv.Index, a);
            cm.Items.Add(miEdit);
            var miBig = new MenuItem { Header = "Schrift größer (A+)" };
            // The menu's annotation is made the selection first, because StepText and
            // DeleteSelectedAnnot take no annotation argument.
            miBig.Click += (_, _) => { _selAnnot = (pv.Index, a); StepText(1); };
            var miSmall = new MenuItem { Header = "Schrift kleiner (A−)" };
            miSmall.Click += (_, _) => { _selAnnot = (pv.Index, a); StepText(-1); };
            if (a.Subtype == "FreeText") { cm.Items.Add(miBig); cm.Items.Add(miSmall); }
            cm.Items.Add(new Separator());
        }
        var miDel = new MenuItem { Header = "_Löschen", InputGesture = new KeyGesture(Key.Delete) };
        miDel.Click += (_, _) => { _selAnnot = (pv.Index, a); DeleteSelectedAnnot(); };
        cm.Items.Add(miDel);

        // Closing the menu detaches it from the overlay, so a later right-click on the overlay
        // does not show this menu for a stale annotation.
        cm.Closed += (_, _) => pv.Overlay.ContextMenu = null;
        pv.Overlay.ContextMenu = cm;
        cm.Open(pv.Overlay);
    }

    void AnnotHover(PageView pv, Point p)
    {
        // Maushinweis + Doppelklick-Hinweis auch für Bild-/Callout-/Textbox-Anmerkungen
        if (_dragging) return;
        if (HitAnnot(pv, p, true) != null)
        {
            // _tipPage records which page is showing the tip. Further moves over an annotation on
            // that page return here, so the tip and cursor are not set again.
            if (ReferenceEquals(_tipPage, pv)) return;
            _tipPage = pv;
            pv.Overlay.Cursor = new Cursor(StandardCursorType.Hand);
            ToolTip.SetTip(pv.Overlay, EditTip);
            ToolTip.SetPlacement(pv.Overlay, PlacementMode.Pointer);
            ToolTip.SetShowDelay(pv.Overlay, 250);
            ToolTip.SetIsOpen(pv.Overlay, true);
        }
        else if (ReferenceEquals(_tipPage, pv))
        {
            _tipPage = null;
            ToolTip.SetIsOpen(pv.Overlay, false);
            ToolTip.SetTip(pv.Overlay, null);
            // On leaving the annotations, the cursor goes back to the arrow for the select tool
            // and to a cross for every other tool.
            pv.Overlay.Cursor = _tool == "select" ? Cursor.Default : new Cursor(StandardCursorType.Cross);
        }
    }

    async Task ShowTextAnnotForScreenshot(Func<string, string> Arg)
    {
        // The argument has the form "mode:page", for example "tip:3". A missing page part defaults
        // to page 0. The last FreeText annotation on that page is used, and nothing happens if the
        // page has none.
        var arg = Arg("shot039");
        if (arg == null) return;
        var p = arg.Split(':');
        await Task.Delay(2200);
        var page = int.Parse(p.ElementAtOrDefault(1) ?? "0");
        var textAnnot = AnnotsOf(page).LastOrDefault(x => x.Subtype == "FreeText");
        if (textAnnot == null) return;
        var pv = _pages[page];
        switch (p[0])
        {
            case "menu": SelectAnnot(pv, textAnnot); OpenAnnotMenu(pv, textAnnot); break;
            case "tip": SelectAnnot(pv, textAnnot); ToolTip.SetTip(pv.Overlay, EditTip); ToolTip.SetIsOpen(pv.Overlay, true); Info("Text ausgewählt – Doppelklick zum Bearbeiten, Rechtsklick für Menü (Verschieben mit „Auswahl“)"); break;
            // _shotTextDialog is set before EditAnnotText is called.
            case "dlg": SelectAnnot(pv, textAnnot); _shotTextDialog = true; EditAnnotText(page, textAnnot); break;
        }
        await Task.Delay(1200);
    }

    // Entwurfsrahmen: nach dem Ziehen die gestrichelte Umrandung wiederherstellen
    void StartRahmenZuruecksetzen()
    {
        try
        {
            // Restores the resting look of the frame: a 4/3 dashed grey stroke and a translucent
            // white fill. This undoes the blue drag highlight set in InitDragDrop.
            StartRahmen.StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 4, 3 };
            StartRahmen.Stroke = new SolidColorBrush(Color.Parse("#B3B8BF"), 1);
            StartRahmen.Fill = new SolidColorBrush(Color.Parse("#55FFFFFF"), 1);
        }
        catch { }
    }



    // „Ordner öffnen" aus der Startseite – max. 50 PDFs in Tabs
    async void StartFolder_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var folder = await PickFolder("Ordner als Stapel öffnen");
        if (folder is null) return;
        List<string> files;
        try
        {
            // Only files directly in the folder are listed, not files in subfolders. They are
            // sorted by full path, ignoring case, and at most the first 50 are kept. They are then
            // opened one after another.
            files = Directory.GetFiles(folder).Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).Take(50).ToList();
        }
        catch (Exception ex) { await Error(ex); return; }
        if (files.Count == 0) { Info("Keine PDF-Dateien in diesem Ordner."); return; }
        foreach (var f in files) await OpenFile(f);
        // The "(höchstens 50)" note is added whenever exactly 50 files were opened, which includes
        // a folder that holds exactly 50 PDFs.
        Info($"{files.Count} PDF(s) aus {Path.GetFileName(folder)} geöffnet" + (files.Count == 50 ? " (höchstens 50)" : "") + ".");
    }

    void InitDragDrop()
    {
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Copy is offered only when the drag carries at least one file. Only then are the hint
            // shown and the frame turned solid blue.
            e.DragEffects = e.DataTransfer.TryGetFiles()?.Any() == true ? DragDropEffects.Copy : DragDropEffects.None;
            if (e.DragEffects != DragDropEffects.None)
            {
                Info("Loslassen zum Öffnen …");
                // Drop-Feedback am kombinierten Entwurfs-/Startrahmen, nicht am alten Overlay
                StartRahmen.StrokeDashArray = null;
                StartRahmen.Stroke = new SolidColorBrush(Color.Parse("#3D6F9E"), 1);
                StartRahmen.Fill = new SolidColorBrush(Color.Parse("#1A3D6F9E"), 1);
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            // Items without a local file-system path are dropped before dispatch.
            var files = (e.DataTransfer.TryGetFiles() ?? Array.Empty<IStorageItem>()).Select(f => f.TryGetLocalPath()).Where(p => p != null).Select(p => p!).ToList();
            await OpenDropped(files);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => StartRahmenZuruecksetzen(), RoutingStrategies.Direct | RoutingStrategies.Bubble);

        if (OperatingSystem.IsWindows()) PrintWatcher.EnsureRunning();
        HangTrace.Start();

        // Beim (Re)Start nach höchstens einer Sekunde einmal prüfen
        var shotMode = Environment.GetCommandLineArgs().Any(a => a.StartsWith("--screenshot") || a == "--demo-ki-redact-screenshot");
        var feedArg = Environment.GetCommandLineArgs().Any(a => a.StartsWith("--updatefeed="));
        Dispatcher.UIThread.Post(async () =>
        {
            // The work is posted to the UI thread and waits 300 ms in screenshot mode or 800 ms
            // otherwise. The default-app prompt follows 400 ms after the update check.
            await Task.Delay(shotMode ? 300 : 800);
            if (!shotMode || feedArg) { await StartupUpdateCheck(); StartUpdateTimer(); }
            // Browser darf optional automatisch zum Norsavio-Viewer zurückkehren.
            if (!shotMode) { await Task.Delay(400); await DefaultApp.AskOnStart(this, false); }
        });
    }

    async Task OpenDropped(List<string> files)
    {
        if (files.Count == 0) return;
        var pdfs = files.Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
        var imgs = files.Where(f => ImgExt.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();
        var office = files.Where(f => Import.Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();
        try
        {
            // PDFs take precedence, then images, then office files. For example, a drop of one PDF
            // and two images opens only the PDF. For office files only the first one is converted.
            if (pdfs.Count == 1) { await OpenFile(pdfs[0]); return; }
            if (pdfs.Count > 1)
            {
                // Answer 0 opens each PDF in its own tab, answer 1 merges all of them into one
                // unsaved document, and any other answer cancels.
                var a = await UnsavedDialog.AskDrop(this, pdfs.Count);
                if (a == 0) { foreach (var f in pdfs) await OpenFile(f); return; }
                if (a != 1) return;
                var docs = new List<byte[]>();
                foreach (var f in pdfs) docs.Add(await File.ReadAllBytesAsync(f));
                NewDoc(PdfOps.Merge(docs), $"{pdfs.Count} PDFs zusammengeführt – noch nicht gespeichert");
                return;
            }
            if (imgs.Count > 0) { NewDoc(PdfOps.ImagesToPdf(imgs), $"PDF aus {imgs.Count} Bild(ern) erstellt – mit Speichern sichern"); return; }
            if (office.Count > 0) { await ConvertOffice(office[0]); return; }
            Info("Dateityp wird nicht unterstützt.");
        }
        catch (Exception ex) { await Error(ex); }
    }

    void NewDoc(byte[] b, string msg, string? suggestedName = null)
    {
        var oldIdx = _cur;
        // Opening the bytes in a throwaway engine checks that they load. On failure the error is
        // shown and no tab is created.
        try { using var t = new PdfEngine(b, null); }
        catch (Exception ex) { _ = Error(ex); return; }
        BeginNewTab();
        // The new tab is marked dirty, so the generated content counts as unsaved until the user
        // saves it.
        _dirty = true; _suggested = suggestedName; Load(b, true); LoadForm(null);
        UpdateTitle(); Info(msg);
    }

    /// <summary>Hintergrundaufträge müssen der Anzeige im laufenden Programm Platz machen.</summary>
    async Task<T?> Busy<T>(string msg, Func<IProgress<string>, T> work) where T : class
    {
        // _busy allows only one task at a time. The method returns null both when another task is
        // running and when the work throws, so callers must treat null as "no result".
        if (_busy) { Info("Bitte warten, es läuft noch eine Aufgabe …"); return null; }
        _busy = true;
        Cursor = new Cursor(StandardCursorType.Wait);
        // The Progress object is built here, before Task.Run. Its Info callback therefore goes
        // through the context captured at construction, not the worker thread.
        var prog = new Progress<string>(s => Info(s));
        Info(msg);
        try { return await Task.Run(() => work(prog)); }
        catch (Exception ex) { await Error(ex); return null; }
        finally { _busy = false; Cursor = Cursor.Default; }
    }

    // -------------------------------------------------------------------- selection --

    /// <summary>PDF-Box (Y nach oben) in die Koordinaten des Anzeigefensters am Bildpunkt.</summary>
    Rect ToScreen(PageView pv, Norsavio.Core.Rect r)
    {
        double W = pv.Root.Width, H = pv.Root.Height;
        // Both corners are mapped separately because PDF Y points up while screen Y points down.
        // Min and Abs rebuild a normal rectangle: if T maps to y=100 and B to y=150, the result
        // has Y=100 and Height=50.
        var (sx1, sy1) = _eng!.PageToDevice(pv.Index, W, H, r.L, r.T);
        var (sx2, sy2) = _eng!.PageToDevice(pv.Index, W, H, r.R, r.B);
        return new Rect(Math.Min(sx1, sx2), Math.Min(sy1, sy2), Math.Abs(sx2 - sx1), Math.Abs(sy2 - sy1));
    }

    void AddBox(PageView pv, Rect r, IBrush? fill, IBrush? stroke, double thick = 1, bool dashed = false)
    {
        // A minimum size of 1 px keeps zero-area boxes visible. Boxes are not hit-testable, so
        // pointer events still reach the overlay canvas.
        var b = new Rectangle { Width = Math.Max(1, r.Width), Height = Math.Max(1, r.Height), Fill = fill, Stroke = stroke, StrokeThickness = thick, Tag = "ov", IsHitTestVisible = false };
        if (dashed) b.StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 4, 3 };
        Canvas.SetLeft(b, r.X); Canvas.SetTop(b, r.Y);
        pv.Overlay.Children.Add(b);
    }

    void DrawOverlay(PageView pv)
    {
        // Nothing is drawn while no document engine exists or while the page root has no width
        // yet.
        if (_eng == null || double.IsNaN(pv.Root.Width)) return;
        pv.Overlay.Children.Clear();
        for (int i = 0; i < _hits2.Count; i++)
        {
            if (_hits2[i].Page != pv.Index) continue;
            // Every rectangle of every hit on this page is drawn, grown by 1.5 px. Rectangles of
            // the current hit (_hitIdx) get the stronger brush and an orange-red border.
            foreach (var r in _hits2[i].Rects) AddBox(pv, ToScreen(pv, r).Inflate(1.5), i == _hitIdx ? HitCurBrush : HitBrush, i == _hitIdx ? Brushes.OrangeRed : null, 1.5);
        }
        foreach (var (i, r) in _pendingRedact)
            if (i == pv.Index) AddBox(pv, ToScreen(pv, r), RedactBrush, Brushes.Black, 1.5, true);
        if (_selAnnot is { } s && s.Page == pv.Index)
        {
            var rs = ToScreen(pv, s.Info.Rect).Inflate(3);
            // Auswahlrahmen beim Verschieben der Anmerkung mitführen
            if (_dragging && _dragStart != null) rs = rs.Translate(new Vector(_dragNow.X - _dragStart.Value.X, _dragNow.Y - _dragStart.Value.Y));
            var sel = new SolidColorBrush(Color.FromRgb(0, 120, 215));
            AddBox(pv, rs, new SolidColorBrush(Color.FromArgb(30, 0, 120, 215)), sel, 1.5);
            foreach (var c in new[] { rs.TopLeft, rs.TopRight, rs.BottomLeft, rs.BottomRight })
                AddBox(pv, new Rect(c.X - 3.5, c.Y - 3.5, 7, 7), Brushes.White, sel, 1.5);
        }
        DrawTextSelection(pv);
        DrawEditOverlay(pv);
    }

    // Prüfmodus (NORSAVIO_PANEL): ein Beispiel des Anmerkungswerkzeugs markKind auf die Seite
    // zeichnen; onlyAnnots lässt Suchtreffer, Schwärzungen und Auswahl weg.
    void DrawOverlay(PageView pv, bool onlyAnnots, string markKind)
    {
        if (onlyAnnots) pv.Overlay.Children.Clear(); else DrawOverlay(pv);
        double w = pv.Root.Width, h = pv.Root.Height;
        if (double.IsNaN(w) || double.IsNaN(h)) return;
        // The sample box is placed relative to the page size. For a 600×800 page it is at (72,
        // 144) with size 300×24.
        var box = new Rect(w * 0.12, h * 0.18, w * 0.5, h * 0.03);
        switch (markKind)
        {
            case "markieren": AddBox(pv, box, new SolidColorBrush(Color.FromArgb(110, 255, 220, 0)), null); break;
            case "rahmen": AddBox(pv, box.Inflate(8), null, Brushes.Red, 2); break;
            case "notiz": AddBox(pv, new Rect(box.X, box.Y, 22, 22), Brushes.Gold, Brushes.DarkGoldenrod, 1.5); break;
            case "textanm":
                var t = new TextBlock { Text = "Text", FontSize = 14 * _zoom, Foreground = Brushes.Red, IsHitTestVisible = false };
                Canvas.SetLeft(t, box.X); Canvas.SetTop(t, box.Y);
                pv.Overlay.Children.Add(t);
                break;
            case "freihand":
                // 24 points span the box width in steps of width/23. Each rises above the bottom
                // edge by |sin(i/3)| × twice the box height.
                var pts = Enumerable.Range(0, 24).Select(i => new Point(box.X + i * box.Width / 23, box.Bottom - Math.Abs(Math.Sin(i / 3.0)) * box.Height * 2)).ToList();
                pv.Overlay.Children.Add(new Polyline { Stroke = Brushes.Blue, StrokeThickness = 2 * _zoom, Points = pts, IsHitTestVisible = false });
                break;
        }
    }

    void ScrollToHit(int page, Norsavio.Core.Rect r)
    {
        if (page < 0 || page >= _pages.Count) return;
        var pv = _pages[page];
        var s = ToScreen(pv, r);
        // Places the hit one third down the viewport and centred horizontally, with both offsets
        // clamped at 0. The horizontal offset is used only when the content is wider than the
        // viewport.
        double y = pv.Root.Bounds.Top + s.Y - Viewer.Viewport.Height / 3;
        double x = Math.Max(0, pv.Root.Bounds.Left + s.X - Viewer.Viewport.Width / 2);
        Viewer.Offset = new Vector(Viewer.Extent.Width > Viewer.Viewport.Width ? x : 0, Math.Max(0, y));
        // Pages brought into view are rendered after the scroll, at background priority.
        Dispatcher.UIThread.Post(RenderVisible, DispatcherPriority.Background);
    }

    // ---------------------------------------------------- annotation select / move --

    System.Collections.Generic.List<AnnotInfo> AnnotsOf(int page)
    {
        if (!_annotCache.TryGetValue(page, out var list))
        {
            // A page whose annotations fail to read is cached as an empty list. It stays empty for
            // as long as that cache entry remains.
            try { list = Annots.List(_bytes!, page); } catch { list = new(); }
            _annotCache[page] = list;
        }
        return list;
    }

    void SelectPressed(PageView pv, Point p, PointerPressedEventArgs e)
    {
        var pt = ToPdf(pv, p);
        // The 4 px screen tolerance is converted to PDF units by dividing by the zoom, which is
        // floored at 0.2. At zoom 2 the tolerance is 2 units; the most it can be is 20.
        double tol = 4 / Math.Max(0.2, _zoom);
        // The bottom/top test follows PDF's upward Y. Where annotations overlap, the last one in
        // the list wins.
        var hit = AnnotsOf(pv.Index).LastOrDefault(a => a.Rect.L - tol <= pt.X && pt.X <= a.Rect.R + tol && a.Rect.B - tol <= pt.Y && pt.Y <= a.Rect.T + tol);
        var old = _selAnnot?.Page; _selAnnot = hit != null ? (pv.Index, hit) : null;
        // If the previous selection was on another page, that page is redrawn so its frame
        // disappears.
        if (old is int oi && oi != pv.Index && oi < _pages.Count) DrawOverlay(_pages[oi]);
        if (hit != null && e.ClickCount >= 2 && hit.Subtype is "FreeText" or "Text")
        {
            // A double-click on a text or note annotation opens the editor and does not start a
            // drag.
            _dragStart = null; DrawOverlay(pv); EditAnnotText(pv.Index, hit); return;
        }
        if (hit != null)
        {
            _dragStart = p; _dragNow = p; _dragging = false;
            // Capturing the pointer makes move and release events arrive at this overlay even if
            // the pointer leaves it.
            e.Pointer.Capture(pv.Overlay);
            Info(AnnotName(hit.Subtype) + " ausgewählt – ziehen zum Verschieben, Entf zum Löschen" + (hit.Subtype is "FreeText" or "Text" ? ", Doppelklick zum Bearbeiten, Rechtsklick für Menü" : "") + (hit.Contents.Length > 0 ? ": „" + (hit.Contents.Length > 60 ? hit.Contents[..60] + "…" : hit.Contents) + "“" : ""));
        }
        DrawOverlay(pv);
    }

    static string AnnotName(string s) => s switch
    {
        "Highlight" => "Markierung", "Square" => "Rahmen", "Circle" => "Kreis", "Text" => "Notiz",
        "FreeText" => "Text", "Ink" => "Freihandzeichnung", "Stamp" => "Stempel",
        "Underline" => "Unterstreichung", "StrikeOut" => "Durchstreichung", _ => "Anmerkung",
    };

    void SelectMoved(PageView pv, Point p)
    {
        if (_selAnnot == null || _dragStart is not { } d0) return;
        _dragNow = p;
        // A drag starts only after the pointer moves more than 3 px on either axis, so a plain
        // click never moves the annotation.
        if (!_dragging && (Math.Abs(p.X - d0.X) > 3 || Math.Abs(p.Y - d0.Y) > 3)) _dragging = true;
        if (_dragging) DrawOverlay(pv);
    }

    void SelectReleased(PageView pv, Point p)
    {
        // _dragStart is cleared first, so every release ends the gesture, including a click that
        // never became a drag.
        var start = _dragStart; _dragStart = null;
        if (start == null || _selAnnot is not ({ } pi, { } a) || !_dragging || _bytes == null) { _dragging = false; return; }
        _dragging = false;
        var d0 = ToPdf(pv, start.Value); var d1 = ToPdf(pv, p);
        try
        {
            var b = Annots.Move(_bytes, pi, a.Index, d1.X - d0.X, d1.Y - d0.Y);
            // The index is kept because after Commit the annotation is fetched again and matched
            // by Index, and only then selected and redrawn.
            var idx = a.Index;
            Commit(b, AnnotName(a.Subtype) + " verschoben");
            var na = AnnotsOf(pi).FirstOrDefault(x => x.Index == idx);
            if (na != null) { _selAnnot = (pi, na); DrawOverlay(_pages[pi]); }
        }
        catch (Exception ex) { Error(ex); }
    }
}
