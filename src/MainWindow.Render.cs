/*
 * Turns the document's pages into on-screen bitmaps and handles the thumbnail strip. Main-view
 * pages are rendered only near the viewport and only when their zoom or device scale changed,
 * while thumbnails are built on the UI thread and their bitmaps rendered on a background task,
 * nearest pages first, then posted back to the UI thread. Thumbnail clicks navigate, thumbnail
 * drags move pages, and Commit pushes the old bytes onto a capped undo list before reloading the
 * edited document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Norsavio;

public partial class MainWindow
{
    private void RenderVisible()
    {
        // Runs before the engine check, so the start pane is updated even with no document open.
        UpdateStartPane();
        if (_eng == null) return;
        // The window reaches 200 DIP above and 400 DIP below the viewport so pages about to scroll
        // in are ready.
        double viewTop = Viewer.Offset.Y - 200;
        double viewBot = Viewer.Offset.Y + Viewer.Viewport.Height + 400;
        double sc = DevScale;
        foreach (var p in _pages)
        {
            var b = p.Root.Bounds;
            if (b.Bottom < viewTop || b.Top > viewBot) continue;
            // Pages already rendered at the current zoom and device scale are skipped.
            if (Math.Abs(p.RenderedZoom - _zoom) < 1e-6
                && Math.Abs(p.RenderedScale - sc) < 1e-6) continue;
            RenderPageNow(p);
        }
        UpdatePageUi();
    }

    private void RenderPageNow(PageView p)
    {
        if (_eng == null) return;
        double sc = DevScale;
        double dw = Snap(Px(p.PtW)), dh = Snap(Px(p.PtH));
        int w = (int)Math.Max(1, Math.Round(dw * sc));
        int h = (int)Math.Max(1, Math.Round(dh * sc));
        // Caps the bitmap at 60 million pixels while keeping the aspect ratio; example: 10000x8000
        // gives f = sqrt(0.75) = 0.866, so 8660x6928.
        if ((long)w * h > 60_000_000L)
        {
            double f = Math.Sqrt(60_000_000.0 / ((long)w * h));
            w = (int)(w * f); h = (int)(h * f);
        }
        p.Img.Source = ToBitmap(_eng.Render(p.Index, w, h), w, h);
        p.RenderedZoom = _zoom;
        p.RenderedScale = sc;
        if (_cur != null) _cur.Rendered[p.Index] = _zoom;
    }

    private int CurrentPage()
    {
        if (_singlePage)
            return _pages.Count == 0 ? -1 : Math.Clamp(_singlePageIndex, 0, _pages.Count - 1);
        if (_pages.Count == 0) return -1;
        // The probe sits one third down the viewport; example: offset 0 and height 900 give probe
        // 300, so the first page whose bottom plus 7 reaches 300 is current.
        double probe = Viewer.Offset.Y + Math.Max(1, Viewer.Viewport.Height) / 3.0;
        int best = 0; bool any = false;
        for (int i = 0; i < _pages.Count; i++)
        {
            var b = _pages[i].Root.Bounds;
            if (b.Height <= 0) continue;   // noch ungemessen: nicht als „letzte“ zählen
            any = true;
            if (b.Bottom + 7 >= probe) return i; // halbe Seitenluft mitzählen
            best = i;
        }
        // If the probe is below every measured page the last measured one is returned; if none is
        // measured yet, 0.
        return any ? best : 0;
    }

    private static Bitmap ToBitmap(byte[] bgra, int w, int h)
    {
        // The array is pinned so its address stays fixed while the Bitmap constructor reads it;
        // stride w*4 matches four bytes per BGRA pixel.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(bgra,
            System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Premul,
                handle.AddrOfPinnedObject(), new Avalonia.PixelSize(w, h),
                new Avalonia.Vector(96, 96), w * 4);
        }
        finally { handle.Free(); }
    }

    private void ScrollToPage(int i)
    {
        // In single-page mode scrolling means showing that page instead.
        if (i < 0 || i >= _pages.Count) return;
        if (_singlePage) { ShowSinglePage(i); return; }
        // 10 px Luft über dem Seitenrand
        Viewer.Offset = new Avalonia.Vector(Viewer.Offset.X, Math.Max(0, _pages[i].Root.Bounds.Top - 10));
    }
    private void BuildThumbs()
    {
        // Clearing changes the selection; the flag keeps that change from triggering navigation.
        _suppressThumbNav = true;
        Thumbs.Items.Clear();
        _suppressThumbNav = false;
        WinSideDocChanged();
        if (_eng == null) return;
        int n = _eng.PageCount;
        const double iw = 120;
        double thumbScale = DevScale;
        var images = new List<Image>();
        for (int i = 0; i < n; i++)
        {
            // Height follows the page's aspect ratio; example: 595x842 pt at width 120 gives
            // 169.8.
            var img = new Image
            {
                Width = iw,
                Height = iw * _pages[i].PtH / _pages[i].PtW,
                Stretch = Avalonia.Media.Stretch.Uniform,
            };
            // Seite + Nummer untereinander
            var f = new StackPanel { Spacing = 4, Margin = new Avalonia.Thickness(0, 6), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
            f.Children.Add(new Border { Background = Avalonia.Media.Brushes.White, Child = img,
                BoxShadow = Avalonia.Media.BoxShadows.Parse("0 1 4 0 #40000000") });
            f.Children.Add(new TextBlock { Text = (i + 1).ToString(),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, FontSize = 12 });
            Thumbs.Items.Add(f);
            images.Add(img);
        }
        _thumbImgs = images;
        // Cancels the previous build's background task so it stops filling the old image list.
        _thumbCts?.Cancel();
        var cts = _thumbCts = new System.Threading.CancellationTokenSource();
        var ct = cts.Token;
        int thumbDevW = n == 0 ? 1 : Math.Max(1, (int)Math.Round(Snap(Px(iw)) * thumbScale));
        // Ab der aktuellen Seite nach außen rendern.
        int start = n == 0 ? 0 : Math.Clamp(CurrentPage(), 0, n - 1);
        // Distance minus 2, floored at 0: with start 5, pages 3 to 7 come first in index order,
        // then 2 and 8, then 1 and 9.
        var order = Enumerable.Range(0, n)
            .OrderBy(i => Math.Max(0, Math.Abs(i - start) - 2))
            .ThenBy(i => i).ToList();
        System.Threading.Tasks.Task.Run(() =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var devW = thumbDevW;
            foreach (int i in order)
            {
                if (ct.IsCancellationRequested) return;
                // Locked while reading, since the task runs off the UI thread.
                PageView? pg; lock (_pages) pg = i < _pages.Count ? _pages[i] : null;
                if (pg == null) continue;
                // After 60 seconds the remaining pages are skipped and stay blank.
                if (sw.ElapsedMilliseconds > 60_000) continue;
                if (!ct.IsCancellationRequested) RunThumbJob(() => RenderThumb(pg, false, devW));
            }
        });
    }

    // Ein Vorschau-Auftrag aus der Schleife von BuildThumbs: läuft gleich dort, auf dem
    // Hintergrund-Thread, einer nach dem anderen. Eine fehlgeschlagene Seite bleibt leer.
    private void RunThumbJob(Action job)
    {
        // Exceptions are swallowed so one failing page does not stop the loop.
        try { job(); } catch { }
    }

    // Vorschau einer Seite mit devW Gerätepixeln Breite rendern und im UI-Thread einsetzen.
    // Ohne again bleibt eine schon gesetzte Vorschau stehen.
    private void RenderThumb(PageView pv, bool again, int devW)
    {
        // The engine is captured so the posted callback can tell whether the document was swapped
        // meanwhile.
        var eng = _eng;
        if (eng == null || pv.PtW <= 0) return;
        int h = Math.Max(1, (int)Math.Round(devW * pv.PtH / pv.PtW));
        var px = eng.Render(pv.Index, devW, h);
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // A document swapped meanwhile has its own thumbnails.
            if (!ReferenceEquals(eng, _eng) || pv.Index >= _thumbImgs.Count) return;
            var img = _thumbImgs[pv.Index];
            if (!again && img.Source != null) return;
            img.Source = ToBitmap(px, devW, h);
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void Thumb_Pressed(object? s, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Any other button clears the drag origin, so its release neither navigates nor moves
        // pages.
        if (!e.GetCurrentPoint(Thumbs).Properties.IsLeftButtonPressed) { _dragFrom = -1; return; }
        _dragFrom = ThumbIndexAt(e.GetPosition(Thumbs));
        // Selection is saved on press because the release alters it before the drop is handled.
        _dragSel = SelectedPages(); // vor dem Verschieben merken – das Release verändert die Markierung
    }

    private void Thumb_Released(object? s, Avalonia.Input.PointerReleasedEventArgs e)
    {
        int from = _dragFrom, to = ThumbIndexAt(e.GetPosition(Thumbs));
        _dragFrom = -1;
        ClearDropLine();
        // Bloßer Klick (ohne Strg/Shift/Meta): verzögert navigieren, siehe unten.
        if (from >= 0 && to == from && e.InitialPressMouseButton == Avalonia.Input.MouseButton.Left
            && (e.KeyModifiers & (Avalonia.Input.KeyModifiers.Control | Avalonia.Input.KeyModifiers.Meta |
                                  Avalonia.Input.KeyModifiers.Shift)) == 0)
        {
            int page = to;
            // Verzögert: erst nach der Auswahländerung der ListBox die Markierung auf genau
            // diese Kachel setzen (falls nötig) und dann zur Seite scrollen.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Re-checked because the thumbnail list or pages may have changed before the
                // callback runs.
                if (page >= Thumbs.ItemCount || page >= _pages.Count) return;
                if (Thumbs.SelectedItems?.Count != 1 || Thumbs.SelectedIndex != page)
                {
                    _suppressThumbNav = true;
                    try { Thumbs.SelectedItems!.Clear(); Thumbs.SelectedItems.Add(Thumbs.Items[page]); }
                    finally { _suppressThumbNav = false; }
                }
                ScrollToPage(page);
            }, Avalonia.Threading.DispatcherPriority.Input);
            return;
        }
        if (from < 0 || to < 0 || from == to || _bytes == null) return;
        // Dragging a thumbnail that belongs to a multi-selection moves the whole selection;
        // otherwise only that page moves.
        var move = _dragSel.Contains(from) && _dragSel.Count > 1 ? _dragSel : new System.Collections.Generic.List<int> { from };
        MovePagesTo(move, to);
    }

    private int ThumbIndexAt(Avalonia.Point p)
    {
        // Only realized containers are tested; -1 means the point hit no tile.
        for (int i = 0; i < Thumbs.ItemCount; i++)
        {
            var c = Thumbs.ContainerFromIndex(i);
            if (c == null) continue;
            var pt = c.TranslatePoint(new Avalonia.Point(0, 0), Thumbs);
            if (pt == null) continue;
            if (p.Y >= pt.Value.Y && p.Y < pt.Value.Y + c.Bounds.Height) return i;
        }
        return -1;
    }

    private System.Collections.Generic.List<int> SelectedPages()
    {
        var list = new System.Collections.Generic.List<int>();
        if (Thumbs.SelectedItems != null)
            foreach (var it in Thumbs.SelectedItems) list.Add(Thumbs.Items.IndexOf(it));
        list.RemoveAll(i => i < 0);
        // With nothing selected the current page stands in, so page commands always get a target
        // when pages exist.
        if (list.Count == 0 && _pages.Count > 0) list.Add(CurrentPage());
        return list.Distinct().OrderBy(i => i).ToList();
    }

    private void Commit(byte[] nb, string msg, int keepPage = -1)
    {
        // Undo keeps at most 50 states; the oldest is dropped first.
        if (_bytes != null) { _undo.Add(_bytes); if (_undo.Count > 50) _undo.RemoveAt(0); }
        // A new edit invalidates any redo history.
        _redo.Clear();
        _dirty = true;
        Load(nb, resetZoom: false, keepPage: keepPage);
        Info(msg);
        TrimUndo();
    }
}
