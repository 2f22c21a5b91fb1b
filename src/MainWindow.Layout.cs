/*
 * Drives the viewer's zoom, page layout and status bar: each zoom path (slider, zoom box, presets,
 * fit-to-page, fit-to-width, saved setting) sets _zoom, resizes every page through ApplySizes and
 * posts RenderVisible so the new sizes are laid out before pages are rendered. The view switches
 * between a continuous scroll and a single-page mode, where only one page root and no separators
 * are visible and "page" zoom follows the viewport size. Wheel input in single-page mode is turned
 * into page steps by a small gesture tracker that tells real pushes from coasting momentum. View
 * preferences are read once at startup and written back when the window closes.
 */
using System;
using System.Linq;

namespace Norsavio;

public partial class MainWindow
{
    // ---- Größe / Zoom --------------------------------------------------

    private void ApplySizes()
    {
        // Only resizes the page roots and redraws overlays; callers post RenderVisible themselves
        // so bitmaps are rendered after the layout pass has applied these sizes.
        foreach (var p in _pages)
        {
            p.Root.Width = Snap(Px(p.PtW));
            p.Root.Height = Snap(Px(p.PtH));
        }
        UpdateZoomUi();
        foreach (var p in _pages) DrawOverlay(p);
    }

    /// <summary>Nutzeraktion (Slider, Box, +/-, Ctrl+Scroll) hebt den Einzelseite-Modus auf.</summary>
    private void UserZoom()
    {
        if (!_singlePage) return;
        SetPageLayout(false, save: true);
    }

    private void SetZoom(double z)
    {
        if (_eng == null) return;
        // Allows up to 8.0, above the 4.0 limit of the fit modes and the 400 % reached by slider
        // and box.
        _zoom = Math.Clamp(z, 0.1, 8.0);
        // Fester Zahlenwert – der Fit-Zustand bleibt unverändert.
        _zoomMode = _zoom.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        ApplySizes();
        // Posted at Background priority so the new sizes are laid out first and the page bounds
        // tested by RenderVisible are current.
        Avalonia.Threading.Dispatcher.UIThread.Post(RenderVisible,
            Avalonia.Threading.DispatcherPriority.Background);
    }

    // ---- Zoom-Leiste (Slider zweiteilig linear: Mitte = 100 %, rechts bis 400) --

    private static double SliderToZoom(double s) =>
        s <= 50 ? 0.1 + 0.9 * s / 50 : 1 + 3 * (s - 50) / 50;

    /// <summary>
    /// Inverse of SliderToZoom, clamped to 0..100; example: zoom 0.55 gives (0.45/0.9)*50 = 25,
    /// zoom 2.5 gives 75, zoom 8 would give 166.7 and is clamped to 100.
    /// </summary>
    private static double ZoomToSlider(double z) =>
        z <= 1 ? Math.Max(0, (z - 0.1) / 0.9 * 50) : Math.Min(100, 50 + (z - 1) / 3 * 50);

    private void UpdateZoomUi()
    {
        // While set, the slider's PropertyChanged handler ignores the value written here, so
        // syncing the UI does not feed back into SetZoom.
        _zoomUiSync = true;
        try
        {
            ZoomSlider.Value = ZoomToSlider(_zoom);
            // Text is left alone while the user is typing in the box.
            if (!ZoomBox.IsFocused)
                ZoomBox.Text = $"{Math.Round(_zoom * 100)} %";
        }
        finally { _zoomUiSync = false; }
    }

    private void InitStatusBar()
    {
        ZoomSlider.PropertyChanged += (_, e) =>
        {
            if (e.Property != Avalonia.Controls.Primitives.RangeBase.ValueProperty || _zoomUiSync) return;
            // Slider 0..50 maps to 0.1..1.0 and 50..100 to 1..4; example: 25 gives 0.1 + 0.9*25/50
            // = 0.55, 75 gives 1 + 3*25/50 = 2.5.
            var z = SliderToZoom(ZoomSlider.Value);
            // Example: slider value 49.5 maps to 0.991, within 0.03 of 1.0, so it becomes exactly
            // 100 %.
            if (Math.Abs(z - 1.0) < 0.03) z = 1.0; // an 100 % einschnappen
            UserZoom();
            SetZoom(z);
        };
        ZoomBox.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                // Example: "150 %" becomes "150" and gives 1.5; "87,5" becomes "87.5" and gives
                // 0.875.
                var t = (ZoomBox.Text ?? "").Replace("%", "").Replace(",", ".").Trim();
                if (double.TryParse(t, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0)
                {
                    UserZoom();
                    // Input is in percent and clamped to 10..400 before division, so "5" yields
                    // 0.1 and "900" yields 4.0.
                    SetZoom(Math.Clamp(v, 10, 400) / 100.0);
                }
                // Focus moves away first so UpdateZoomUi sees the box unfocused and rewrites its
                // text, which also restores it after unparsable or non-positive input.
                Viewer.Focus();
                UpdateZoomUi();
                e.Handled = true;
            }
            else if (e.Key == Avalonia.Input.Key.Escape)
            {
                Viewer.Focus();
                UpdateZoomUi();
                e.Handled = true;
            }
        };
        ZoomBox.LostFocus += (_, _) => UpdateZoomUi();

        PageBox.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                // Input is 1-based; clamping makes 0 jump to the first page and 999 with ten pages
                // jump to index 9.
                if (int.TryParse((PageBox.Text ?? "").Trim(), out var n) && _pages.Count > 0)
                    ScrollToPage(Math.Clamp(n, 1, _pages.Count) - 1);
                Viewer.Focus();
                UpdatePageUi();
                e.Handled = true;
            }
            else if (e.Key == Avalonia.Input.Key.Escape)
            {
                Viewer.Focus();
                UpdatePageUi();
                e.Handled = true;
            }
        };
        PageBox.LostFocus += (_, _) => UpdatePageUi();

        UpdatePageUi();
    }

    private void UpdatePageUi()
    {
        // With no pages the box is emptied and the count shows "/ 0".
        int cur = _pages.Count > 0 ? CurrentPage() : -1;
        if (!PageBox.IsFocused)
            PageBox.Text = cur >= 0 ? (cur + 1).ToString() : "";
        PageCountText.Text = $"/ {_pages.Count}";
    }

    private void FitPage()
    {
        if (_pages.Count == 0) return;
        int cur = Math.Max(0, CurrentPage());
        var p = _pages[cur];
        double vw = Viewer.Viewport.Width > 0 ? Viewer.Viewport.Width : Viewer.Bounds.Width;
        double vh = Viewer.Viewport.Height > 0 ? Viewer.Viewport.Height : Viewer.Bounds.Height;
        // Maße in DIP: Höhe 24 = Schatten-/Rand-Luft oben+unten, Breite 50 = Rand+Scrollbalken.
        double fh = Math.Max(50, vh - 24) / (p.PtH * 96.0 / 72.0);
        double fw = Math.Max(100, vw - 50) / (p.PtW * 96.0 / 72.0);
        _zoom = Math.Clamp(Math.Min(fh, fw), 0.1, 4.0);
        // Sets both the current and the remembered fit mode, so ApplySavedZoom and the Closed
        // handler see "seite".
        _zoomMode = _fitMode = "seite";
        ApplySizes();
        // Die Seite oben ausrichten (8 px Luft), dann die sichtbaren Seiten rendern.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Page bounds are only valid after the layout pass triggered by ApplySizes, hence this
            // runs in the posted callback; cur was captured before resizing.
            Viewer.Offset = new Avalonia.Vector(Viewer.Offset.X,
                Math.Max(0, _pages[cur].Root.Bounds.Top - 8));
            RenderVisible();
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private bool IsFull => WindowState == Avalonia.Controls.WindowState.FullScreen;

    private void ToggleFullScreen()
    {
        if (IsFull)
        {
            WindowState = _stateBeforeFull;
            SetChrome(true);
        }
        else
        {
            // Remembered so leaving full screen restores maximized or normal state, not always
            // normal.
            _stateBeforeFull = WindowState;
            SetChrome(false);
            WindowState = Avalonia.Controls.WindowState.FullScreen;
            Info("Vollbild – mit Esc oder F11 beenden");
        }
    }

    private void SetChrome(bool on)
    {
        // Menu bar and toolbar are hidden for both values of on; only the two custom chrome parts
        // follow the flag.
        MainMenu.IsVisible = false;    // Menüleiste abgeschafft
        ToolBar.IsVisible = false;     // immer aus, Fenster und Vollbild
        if (_chrome != null) _chrome.IsVisible = on;
        if (_winLeft != null) _winLeft.IsVisible = on;
    }

    private void ApplySavedZoom()
    {
        // Without view preferences fit-to-width is always used; a numeric string is taken as a
        // zoom factor.
        var z = _viewPrefsOn ? _fitMode : "breite";
        if (z == "seite") { FitPage(); return; }
        if (z != "breite" && double.TryParse(z, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0)
        { SetZoom(v); RenderVisible(); return; }
        FitWidth();
    }

    // ---- Ansicht merken (Seitenlayout, Panels) --------------------------

    private void InitViewPrefs()
    {
        // Im Screenshot-Modus ohne --prefs keine gemerkten Einstellungen anwenden
        var env = System.Environment.GetEnvironmentVariable("NORSAVIO_PAGELAYOUT");
        // Applied before the screenshot check, so the environment variable also works when saved
        // preferences are skipped.
        if (env == "einzelseite") _singlePage = true;
        // A --screenshot argument without --prefs returns before _viewPrefsOn is set, so nothing
        // is read here and no Closed handler saves anything.
        if (System.Linq.Enumerable.Any(Environment.GetCommandLineArgs(), a => a.StartsWith("--screenshot"))
            && !Environment.GetCommandLineArgs().Contains("--prefs"))
            return;
        _viewPrefsOn = true;

        // Einmalige Migration: Zoom-Modus auf "seite" setzen.
        if (!AppSettings.ZoomMigrated052) { AppSettings.ZoomMode = "seite"; AppSettings.ZoomMigrated052 = true; }
        // Any stored value other than "breite" is treated as "seite".
        _fitMode = AppSettings.ZoomMode == "breite" ? "breite" : "seite";
        _zoomMode = _fitMode;
        // Einmalige Migration: Miniaturen als Seitenleisten-Tab einschalten.
        if (!AppSettings.SideTabMigrated0752) { AppSettings.ThumbsVisible = true; AppSettings.SideTabMigrated0752 = true; }
        _lastSideTab = AppSettings.ThumbsVisible ? "thumbs" : "tools";
        WinShowSide(AppSettings.ToolsVisible ? "tools" : "none");

        // The environment variable overrides the saved layout only when it holds one of the two
        // known values.
        _singlePage = env == "einzelseite" || env == "fortlaufend"
            ? env == "einzelseite"
            : AppSettings.PageLayout == "einzelseite";

        // Writes the view state back on close.
        Closed += (_, _) =>
        {
            AppSettings.ZoomMode = _fitMode;
            AppSettings.ThumbsVisible = _lastSideTab == "thumbs";
            AppSettings.ToolsVisible = _winSideMode != "none";
            AppSettings.PageLayout = _singlePage ? "einzelseite" : "fortlaufend";
        };
    }

    private void InitPageLayoutUi()
    {
        PageContBtn.Content = LIcon("pages-continuous");
        PageSingleBtn.Content = LIcon("page-single");
        UpdatePageLayoutUi();
        // Der „Seite“-Zoom folgt im Einzelseite-Modus der Größe des Sichtbereichs.
        Viewer.LayoutUpdated += (_, _) =>
        {
            // LayoutUpdated fires on every layout pass, including those caused by FitPage itself.
            if (!_singlePage || _pages.Count == 0) return;
            double w = Viewer.Viewport.Width, h = Viewer.Viewport.Height;
            if (w <= 0 || h <= 0) return;
            // Sizes within 1 DIP of the last fit are ignored, which stops FitPage from
            // re-triggering itself through the layout it causes.
            if (Math.Abs(w - _singleVw) < 1 && Math.Abs(h - _singleVh) < 1) return;
            _singleVw = w; _singleVh = h;
            FitPage();
        };
    }

    private void PageLayout_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var tag = (s as Avalonia.Controls.Primitives.ToggleButton)?.Tag as string; // Tag am Button, nicht am inneren Pfad
        // Any tag other than "einzelseite", including a missing one, selects continuous mode.
        SetPageLayout(tag == "einzelseite");
    }

    private void SetPageLayout(bool single, bool save = true)
    {
        // Read before _singlePage changes, because CurrentPage computes the page differently in
        // each mode.
        int cur = _pages.Count > 0 ? Math.Max(0, CurrentPage()) : 0;
        _singlePage = single;
        if (_pages.Count > 0)
        {
            if (single) ShowSinglePage(cur);
            else
            {
                // -1 shows all pages and separators but keeps _singlePageIndex for a later switch
                // back.
                ApplySingleVisibility(-1);
                Viewer.VerticalScrollBarVisibility =
                    Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
                // Nach dem Layout zur gemerkten Seite scrollen und die sichtbaren Seiten scharf machen.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    ScrollToPage(cur);
                    RenderVisible();
                }, Avalonia.Threading.DispatcherPriority.Background);
            }
        }
        else ApplySingleVisibility(single ? 0 : -1);
        UpdatePageLayoutUi();
        if (save && _viewPrefsOn)
            AppSettings.PageLayout = single ? "einzelseite" : "fortlaufend";
    }

    private void ShowSinglePage(int i)
    {
        // Out-of-range indexes are ignored without changing the view.
        if (i < 0 || i >= _pages.Count) return;
        ApplySingleVisibility(i);
        Viewer.VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        FitPage();
        // kein ScrollToPage nötig: FitPage setzt am Ende _pages[cur].Top + RenderVisible
    }

    private void ApplySingleVisibility(int visible)
    {
        // A negative value leaves the stored index as it was.
        _singlePageIndex = visible < 0 ? _singlePageIndex : visible;
        for (int i = 0; i < _pages.Count; i++)
            _pages[i].Root.IsVisible = visible < 0 || i == visible;
        // Trennelement an Position 2*i+1 mit der jeweiligen Seite verstecken
        for (int i = 0; i < _pages.Count; i++)
        {
            // Separators sit at odd child indexes; with three pages they are children 1, 3 and 5,
            // and are visible only in continuous mode.
            int idx = 2 * i + 1;
            if (idx < Pages.Children.Count) Pages.Children[idx].IsVisible = visible < 0;
        }
    }

    private void StepPage(int delta)
    {
        if (_pages.Count == 0) return;
        // Clamped to the first and last page, so stepping past either end stays there.
        ScrollToPage(Math.Clamp(CurrentPage() + delta, 0, _pages.Count - 1));
    }

    /// <summary>Mausrad im Einzelseite-Modus: eine Raste bzw. ein gesammelter Trackpad-Schub
    /// blättert eine Seite; ausrollende Bewegung blättert nicht weiter.</summary>
    private void WheelPageStep(double dy)
    {
        long now = Environment.TickCount64;
        double m = Math.Abs(dy);
        // A pause longer than WheelGapMs starts a new gesture; its first event's size picks the
        // notch or trackpad threshold.
        if (now - _wheelLastMs > WheelGapMs)
        {
            _wheelAcc = 0; _wheelPrev = 0; _wheelRunTop = 0; _wheelDecay = 0;
            _wheelSteps = 0; _wheelMomentum = false;
            _wheelThr = m < WheelThrNotch ? WheelThrTrackpad : WheelThrNotch;
        }
        _wheelLastMs = now;

        if (_wheelPrev > 0)
        {
            // A rise over 1 % means the push is still building; a rise over 15 % counts as a fresh
            // push and clears momentum.
            if (m > _wheelPrev * 1.01)
            {
                _wheelDecay = 0; _wheelRunTop = m;
                if (m > _wheelPrev * 1.15) _wheelMomentum = false;
            }
            else
            {
                if (_wheelDecay == 0) _wheelRunTop = _wheelPrev;
                _wheelDecay++;
                // Example: after a peak of 10, six or more non-rising events with the latest below
                // 8.5 mark the gesture as coasting.
                if (_wheelDecay >= 6 && m < _wheelRunTop * 0.85) _wheelMomentum = true;
            }
        }
        _wheelPrev = m;

        _wheelAcc += dy;
        // Deltas accumulate until their sum passes the threshold, so several small trackpad events
        // add up to one step.
        if (Math.Abs(_wheelAcc) < _wheelThr) return;
        // Im Nachlaufen keine zweite Seite; zwischen zwei Schritten gilt eine Mindestpause.
        if (_wheelSteps > 0 && (_wheelMomentum || now - _wheelStepMs < WheelStepGapMs)) return;
        // Negative dy (scrolling down) moves to the next page.
        StepPage(_wheelAcc < 0 ? 1 : -1);
        _wheelAcc = 0; _wheelStepMs = now; _wheelSteps++;
    }

    private void UpdatePageLayoutUi()
    {
        // Null checks allow calls before the buttons or the page-layout menu items exist.
        if (PageContBtn != null) PageContBtn.IsChecked = !_singlePage;
        if (PageSingleBtn != null) PageSingleBtn.IsChecked = _singlePage;
        if (_pageContMenu != null) _pageContMenu.IsChecked = !_singlePage;
        if (_pageSingleMenu != null) _pageSingleMenu.IsChecked = _singlePage;
    }

    /// <summary>
    /// True when a TextBox or NumericUpDown holds focus.
    /// </summary>
    private bool IsTypingFocus() =>
        Avalonia.Controls.TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement()
        is Avalonia.Controls.TextBox or Avalonia.Controls.NumericUpDown;

    private void ToggleThumbs_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // With the custom side panel present, thumbnails are a side tab; otherwise the separate
        // pane is toggled.
        if (_winLeft != null) { ToggleWinSide("thumbs"); return; }
        _thumbsOn = !_thumbsOn;
        // In full screen only the flag changes; the pane's visibility is not touched.
        if (!IsFull) ThumbPane.IsVisible = _thumbsOn;
    }

    private void FitPage_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e) { UserZoom(); FitPage(); }
    private void PrevPage_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e) { if (_pages.Count > 0) ScrollToPage(Math.Max(0, CurrentPage() - 1)); }
    private void NextPage_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e) { if (_pages.Count > 0) ScrollToPage(Math.Min(_pages.Count - 1, CurrentPage() + 1)); }
    private void GoToPage_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e) { PageBox.Focus(); PageBox.SelectAll(); }
    private void FullScreen_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e) => ToggleFullScreen();

    private void ZoomPreset_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (s is Avalonia.Controls.MenuItem mi && mi.Tag is string tag)
        {
            UserZoom();
            // The tag is parsed as a factor with invariant culture, e.g. "1.5" for 150 %.
            SetZoom(double.Parse(tag, System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    private void FitWidth()
    {
        if (_pages.Count == 0) return;
        // 50 px für Seitenrand und Scrollbalken; mindestens 300 px Breite.
        double vw = Viewer.Viewport.Width > 0 ? Viewer.Viewport.Width : Viewer.Bounds.Width;
        // Uses the widest page so every page fits. Example: viewport 900 DIP and widest page 595
        // pt (793.3 DIP) give 850/793.3 = 1.07.
        _zoom = Math.Clamp(Math.Max(300, vw - 50) / (_pages.Max(p => p.PtW) * 96.0 / 72.0), 0.1, 4.0);
        _zoomMode = _fitMode = "breite";
        ApplySizes();
        Avalonia.Threading.Dispatcher.UIThread.Post(RenderVisible,
            Avalonia.Threading.DispatcherPriority.Background);
    }
}
