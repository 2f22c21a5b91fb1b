/*
 * Sets up the main window's platform behaviour, keyboard shortcuts and the loading of PDF
 * documents into page views, and provides a screenshot mode for producing demo images. On a Mac
 * layout, MacSetup copies the in-window menu into a native menu, with Control shortcuts remapped
 * to Command, and OnKey skips shortcuts that the native menu already delivers. OpenFile checks for
 * a duplicate or busy state, asks for a password if needed, opens a new tab and calls Load. Load
 * rebuilds every page view from the engine and posts zoom, scrolling and rendering to later
 * dispatcher passes. The scale helpers track the device scaling so page sizes and renders follow
 * the monitor the window is on.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Norsavio.Core;
using FileIO = System.IO.File;

namespace Norsavio;

public partial class MainWindow : Window
{
    private void MacSetup()
    {
        // Centering runs only when no saved placement was applied; setting the startup location to
        // Manual lets the Position assigned after opening take effect.
        if (!_placedFromSettings)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Opened += (_, _) =>
            {
                var all = Screens?.All;
                if (all == null || all.Count == 0) return;
                // Prefers the screen whose bounds start at the origin, then the primary screen,
                // then the first listed screen.
                var scr = all.FirstOrDefault(x => x.Bounds.X == 0 && x.Bounds.Y == 0)
                          ?? Screens!.Primary ?? all[0];
                if (Environment.GetEnvironmentVariable("NORSAVIO_DEBUG") == "1")
                    foreach (var s in all)
                        Console.WriteLine($"[norsavio] screen {s.Bounds} primary={s.IsPrimary} scale={s.Scaling} chosen={s == scr}");
                var wa = scr.WorkingArea;
                double k = scr.Scaling;
                // Bounds are in DIPs, but the working area is in device pixels, so the window size
                // is scaled first. Example: a working area 2560 wide and a window 1000 DIPs wide
                // at scale 2 give pw 2000 and X = wa.X + 280; a window larger than the area is
                // pinned to its top-left corner by Math.Max.
                int pw = (int)(Bounds.Width * k), ph = (int)(Bounds.Height * k);
                Position = new PixelPoint(wa.X + Math.Max(0, (wa.Width - pw) / 2),
                                          wa.Y + Math.Max(0, (wa.Height - ph) / 2));
            };
        }

        // Recursively converts an Avalonia menu entry into a native menu entry; any object that is
        // not a MenuItem becomes a separator, and underscores are stripped from the header.
        NativeMenuItemBase Conv(object o)
        {
            if (o is not MenuItem mi) return new NativeMenuItemSeparator();
            string title = (mi.Header as string ?? "").Replace("_", "");
            var ni = new NativeMenuItem(title) { IsVisible = mi.IsVisible, IsEnabled = mi.IsEnabled };
            var gest = mi.InputGesture;
            // Space and empty gestures are not carried over, and Control is swapped for Meta, so
            // Ctrl+Shift+S becomes Meta+Shift+S.
            if (gest != null && gest.Key != Key.None && gest.Key != Key.Space)
                ni.Gesture = new KeyGesture(gest.Key, gest.KeyModifiers.HasFlag(KeyModifiers.Control)
                    ? (gest.KeyModifiers & ~KeyModifiers.Control) | KeyModifiers.Meta
                    : gest.KeyModifiers);
            // Keeps the native entry's visibility and enabled state in step with the source
            // MenuItem for as long as both exist.
            mi.PropertyChanged += (_, ev) => { if (ev.Property == Visual.IsVisibleProperty) ni.IsVisible = mi.IsVisible; else if (ev.Property == InputElement.IsEnabledProperty) ni.IsEnabled = mi.IsEnabled; };
            // Entries with children become submenus; leaf entries forward their click by raising
            // ClickEvent on the source item, so the existing Click handlers run unchanged.
            if (mi.ItemCount > 0)
            {
                var sub = new NativeMenu();
                foreach (var c in mi.Items) if (c != null) sub.Items.Add(Conv(c));
                ni.Menu = sub;
            }
            else ni.Click += (_, _) => mi.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            return ni;
        }
        // Conv is a local function, so the centering above happens on every platform, while the
        // native menu is built only for the Mac layout.
        if (!MacLayout) return;
        MenuItem? about = null, prefs = null;
        // Uses _winMenu when it has items, otherwise the items of MainMenu.
        var src = _winMenu != null && _winMenu.Items.Count > 0 ? _winMenu.Items : MainMenu.Items;
        var root = new NativeMenu();
        foreach (var o in src)
        {
            if (o is not MenuItem mi) continue;
            var ni = (NativeMenuItem)Conv(mi);
            if (ni.Menu != null)
            {
                // Walks backwards so that RemoveAt does not shift the entries still to be visited;
                // of the three matched headers, only the preferences and about entries keep their
                // source MenuItem, and the third is simply removed.
                for (int i = ni.Menu.Items.Count - 1; i >= 0; i--)
                {
                    if (ni.Menu.Items[i] is NativeMenuItem n && (n.Header == L.T("Einstellungen…") || n.Header == L.T("Beenden") || n.Header == L.T("Über Norsavio")))
                    {
                        var src2 = mi.Items.OfType<MenuItem>().FirstOrDefault(m => L.T((m.Header as string ?? "").Replace("_", "")) == n.Header);
                        if (n.Header == L.T("Einstellungen…")) prefs = src2; else if (n.Header == L.T("Über Norsavio")) about = src2;
                        ni.Menu.Items.RemoveAt(i);
                    }
                }
            }
            // Separatoren am Rand bzw. doppelt entfernen
            if (ni.Menu != null)
                for (int i = ni.Menu.Items.Count - 1; i >= 0; i--)
                    if (ni.Menu.Items[i] is NativeMenuItemSeparator && (i == ni.Menu.Items.Count - 1 || i == 0 || ni.Menu.Items[i - 1] is NativeMenuItemSeparator))
                        ni.Menu.Items.RemoveAt(i);
            // The separator pass above runs backwards against the live count, so [Sep, A, Sep,
            // Sep, B, Sep] ends as [A, Sep, B].
            root.Items.Add(ni);
        }
        NativeMenu.SetMenu(this, root);
        // The in-window menu is hidden once the native menu is installed, so the same commands do
        // not appear twice.
        MainMenu.IsVisible = false;
        // About falls back to About_Click when no matching entry was found; Prefs does nothing if
        // none was found.
        App.AboutAction = about != null ? () => about.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)) : () => About_Click(null, new RoutedEventArgs());
        App.PrefsAction = () => prefs?.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    }

    /// <summary>
    /// Reports whether a title-bar-sized strip at pos lies inside the working area of any screen.
    /// The strip is at most 200 DIPs wide, converted to pixels per screen, with an 8-pixel margin
    /// at the top and bottom. Example: pos (-150, 100), w 800, scale 1 gives tbW 200, and -150 +
    /// 200 &gt; 0 means it is visible. No screens, or any exception, counts as not visible.
    /// </summary>
    private bool PlacementVisible(PixelPoint pos, double w, double h)
    {
        try
        {
            var all = Screens?.All;
            if (all == null || all.Count == 0) return false;
            foreach (var scr in all)
            {
                var wa = scr.WorkingArea;
                int tbW = (int)(Math.Min(w, 200) * scr.Scaling);
                if (pos.X + tbW > wa.X && pos.X < wa.Right && pos.Y + 8 > wa.Y && pos.Y < wa.Bottom - 8)
                    return true;
            }
        }
        catch { }
        return false;
    }
    private void SaveWindowPlacement()
    {
        if (!_placementOn) return;
        var ci = System.Globalization.CultureInfo.InvariantCulture; char sep = ';';
        // Stores the normal (non-maximized) position and size, not the current bounds, as
        // "x;y;w;h;max" in the invariant culture, e.g. "100;80;1200;800;1", so a maximized window
        // restores to its earlier size.
        AppSettings.WindowPlacement = string.Join(sep, _normPos.X.ToString(ci), _normPos.Y.ToString(ci), Math.Round(_normW).ToString(ci), Math.Round(_normH).ToString(ci), WindowState == WindowState.Maximized ? "1" : "0");
    }

    /// <summary>
    /// Only runs when the screenshot environment variable names a directory. It writes the full
    /// demo PDF there, then takes three shots in a fixed order: the start pane, the opened
    /// document, and the toolbar in the annotation mode. The delays give loading and background
    /// rendering time to finish before each shot.
    /// </summary>
    async Task ScreenshotMode()
    {
        var dir = Environment.GetEnvironmentVariable("NORSAVIO_SCREENSHOT");
        if (string.IsNullOrEmpty(dir)) return;
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "norsavio.pdf");
        FileIO.WriteAllBytes(path, MakeDemo(-1));
        await Task.Delay(700);
        Shot(dir, "start");
        await OpenFile(path);
        await Task.Delay(900);
        Shot(dir, "document");
        SetMode("Kommentieren", true);
        await Task.Delay(900);
        Shot(dir, "toolbar");
        // The exit is posted at Background priority, so already queued UI work is processed before
        // the process ends.
        Application.Current?.Dispatcher.Post(() => Environment.Exit(0), DispatcherPriority.Background);
    }

    // Wert von --name=… auf der Kommandozeile ("name" oder "--name"), sonst null.
    static string? ShotArg(string name)
    {
        // Example: ShotArg("screenshot") looks for the prefix "--screenshot="; given
        // "--screenshot=a.png" it returns "a.png", and an argument without the "=" does not match.
        var pre = (name.StartsWith("--") ? name : "--" + name) + "=";
        return Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith(pre))?.Substring(pre.Length);
    }

    // Bildschirmfoto-Modus der Kommandozeile (--screenshot=datei.png): die übrigen --name=wert
    // stellen Fenster, Tabs, Auswahl und Dialoge ein; dann wird die erste gerenderte Seite mit
    // Titelzeile gespeichert und das Programm beendet.
    async Task ScreenshotArgs()
    {
        if (ShotArg("screenshot") == null) return;
        // The pages are rendered at Background priority after loading.
        await Task.Delay(1200);
        // The steps are ordered: UI arguments first, then the remaining screenshot arguments,
        // optional dialogs and the text annotation, and only then is the image saved.
        await HandleUiArg(ShotArg, this);
        await ApplyScreenshotArgs(ShotArg);
        if (ShotArg("dialog") is { } d) await ScreenshotDialogs(d);
        await ShowTextAnnotForScreenshot(ShotArg);
        await SaveScreenshot(ShotArg);
        Application.Current?.Dispatcher.Post(() => Environment.Exit(0), DispatcherPriority.Background);
    }

    // Testdokument für den Bildschirmfoto-Modus: je Kapitel eine Seite mit Platzhaltertext;
    // pages < 0 gibt alle drei Kapitel.
    private static byte[] MakeDemo(int pages)
    {
        string[] kapitel = { "Kapitel 1 – Einleitung", "Kapitel 2 – Zahlen", "Kapitel 3 – Muster" };
        const string text = "Lorem ipsum dolor sit amet, consectetur adipiscing elit, sed do eiusmod tempor incididunt ut labore et dolore magna aliqua. "
            + "Der Text prüft Umlaute: Äpfel, Öl, Übermut, Straße. Ut enim ad minim veniam, quis nostrud exercitation ullamco laboris nisi ut aliquip ex ea commodo consequat.";
        // pages -1 gives all 3 chapters, 0 is clamped to 1, and 5 is clamped to 3.
        int n = pages < 0 ? kapitel.Length : Math.Clamp(pages, 1, kapitel.Length);
        // Installed before any XFont is created, so the "Arial" fonts below can be resolved.
        SystemFontResolver.Install();
        using var doc = new PdfSharp.Pdf.PdfDocument();
        doc.Info.Title = "Norsavio – Testdokument";
        for (int i = 0; i < n; i++)
        {
            var page = doc.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            using var g = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
            g.DrawString(kapitel[i], new PdfSharp.Drawing.XFont("Arial", 20, PdfSharp.Drawing.XFontStyleEx.Bold), PdfSharp.Drawing.XBrushes.Black, 60, 90);
            var tf = new PdfSharp.Drawing.Layout.XTextFormatter(g);
            tf.DrawString(text, new PdfSharp.Drawing.XFont("Arial", 12), PdfSharp.Drawing.XBrushes.Black, new PdfSharp.Drawing.XRect(60, 120, page.Width.Point - 120, 300));
            if (i == 1)
            {
                // Balkendiagramm: Umsatz, Kosten, Gewinn für Januar bis März.
                double[][] werte = { new double[] { 120, 80, 40 }, new double[] { 140, 90, 50 }, new double[] { 160, 95, 65 } };
                var farben = new[] { PdfSharp.Drawing.XBrushes.SteelBlue, PdfSharp.Drawing.XBrushes.IndianRed, PdfSharp.Drawing.XBrushes.SeaGreen };
                for (int m = 0; m < 3; m++)
                    for (int k = 0; k < 3; k++)
                        g.DrawRectangle(farben[k], 80 + m * 140 + k * 36, 520 - werte[m][k], 30, werte[m][k]);
            }
        }
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    // --- Keys ---
    private void OnKey(object? s, KeyEventArgs e)
    {
        // Control and Meta are treated alike here; the Mac-specific filtering further down tells
        // them apart.
        var hasCtrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        if (!hasCtrl)
        {
            // Delete or Backspace removes the selected annotation, unless the search box has
            // focus, where these keys still edit text.
            if ((e.Key == Key.Delete || e.Key == Key.Back) && _selAnnot != null && !SearchBox.IsFocused)
            { DeleteSelectedAnnot(); e.Handled = true; return; }
            // Entf mit Fokus in der Seitenliste: wie der Delete-Button die ausgewählte Seite löschen
            if (e.Key == Key.Delete && Thumbs.IsKeyboardFocusWithin) { Del_Click(null, new RoutedEventArgs()); return; }
            if (e.Key == Key.F11) { ToggleFullScreen(); e.Handled = true; return; }
            if (e.Key == Key.Escape && IsFull) { ToggleFullScreen(); e.Handled = true; return; }
            // Escape leaves full screen first; only outside full screen does it clear the
            // annotation and text selections.
            if (e.Key == Key.Escape) { ClearAnnotSelection(); ClearTextSelection(-2); return; }
            // Einzelseitenansicht: Blättern per Taste (nur wenn kein Eingabefeld Fokus hat)
            if (_singlePage && _pages.Count > 0 && !IsTypingFocus())
            {
                if (e.Key is Key.Down or Key.PageDown or Key.Right) { StepPage(1); e.Handled = true; return; }
                if (e.Key is Key.Up or Key.PageUp or Key.Left) { StepPage(-1); e.Handled = true; return; }
                if (e.Key == Key.Home) { ScrollToPage(0); e.Handled = true; return; }
                if (e.Key == Key.End) { ScrollToPage(_pages.Count - 1); e.Handled = true; return; }
            }
            // Unmodified keys that matched nothing stay unhandled, so focused controls still
            // receive them.
            return;
        }
        // Umschalt+C: Text der aktuellen Seite kopieren; sonst Textmarkierung kopieren
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && e.Key == Key.C) { CopyCurrentPageText(); e.Handled = true; return; }
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Shift) && e.Key == Key.C && !string.IsNullOrEmpty(_textSelText))
        { CopySelectedText(); e.Handled = true; return; }
        // Alt+1…: Modus der Leiste (auf dem Mac kommt das aus dem Systemmenü)
        if (e.KeyModifiers.HasFlag(KeyModifiers.Alt) && (int)e.Key >= (int)Key.D1 && (int)e.Key < (int)Key.D1 + Tabs.Length)
        { if (!OperatingSystem.IsMacOS() || !MacLayout) { string m = Tabs[(int)e.Key - (int)Key.D1]; SetMode(m, Modes.Contains(m)); } e.Handled = true; return; }
        // Windows/Linux-only Kürzel mit Strg (auf dem Mac liegen die dafür in den Systemmenüs → kein 2. Pfad)
        if (!OperatingSystem.IsMacOS() || !MacLayout)
        {
            bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            if (e.Key == Key.T && shift) { Split_Click(null, new RoutedEventArgs()); e.Handled = true; return; }                          // Strg+Umschalt+T
            if (e.Key == Key.N && shift) { InsBlank_Click(null, new RoutedEventArgs()); e.Handled = true; return; }                      // Strg+Umschalt+N
            if (e.Key == Key.L && !shift) { RotL_Click(null, new RoutedEventArgs()); e.Handled = true; return; }
            if (e.Key == Key.R && !shift) { RotR_Click(null, new RoutedEventArgs()); e.Handled = true; return; }
        }
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Meta) && e.Key is Key.L or Key.N or Key.R or Key.T) return;
        // Dateioperationen (⌘O/S/F/W…) kommen auf dem Mac aus dem (einmaligen) Systemmenü — hier nicht, sonst ginge das Popup doppelt auf
        if (OperatingSystem.IsMacOS() && MacLayout && e.KeyModifiers.HasFlag(KeyModifiers.Meta) && e.Key is
            Key.D0 or Key.D2 or Key.F or Key.G or Key.M or Key.O or Key.P or Key.S or Key.W or Key.Y or Key.OemPlus or Key.OemMinus) return;
        if (OperatingSystem.IsMacOS() && MacLayout && e.KeyModifiers.HasFlag(KeyModifiers.Meta) && e.Key == Key.Z &&
            !e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return; // ⌘Z ohne Umschalt kommt ebenfalls aus dem Systemmenü
        // e.Handled is set only after one of the branches matched; the final else returns and
        // leaves the key unhandled.
        if (e.Key == Key.O) Open_Click(null, new RoutedEventArgs());
        else if (e.Key == Key.S && e.KeyModifiers.HasFlag(KeyModifiers.Shift)) SaveAs_Click(null, new RoutedEventArgs());
        else if (e.Key == Key.S) Save_Click(null, new RoutedEventArgs());
        else if (e.Key == Key.W) CloseDoc_Click(null, new RoutedEventArgs());
        else if (e.Key == Key.P) Print_Click(null, new RoutedEventArgs());
        else if (e.Key == Key.F) { _searchDocMode = true; WinFocusSearch(false); } // Strg+F: im Dokument
        else if (e.Key == Key.K) { _searchDocMode = false; WinFocusSearch(true); } // Strg+K: allgemeine Suche
        else if (e.Key is Key.D0 or Key.NumPad0) { UserZoom(); FitPage(); }
        else if (e.Key is Key.D2 or Key.NumPad2) { UserZoom(); FitWidth(); }
        else if (e.Key == Key.M) ToggleThumbs_Click(null, new RoutedEventArgs());
        else if (e.Key == Key.G) GoToPage_Click(null, new RoutedEventArgs());
        else if (e.Key is Key.Add or Key.OemPlus) { UserZoom(); SetZoom(_zoom * 1.2); }
        else if (e.Key is Key.Subtract or Key.OemMinus) { UserZoom(); SetZoom(_zoom / 1.2); }
        else if (e.Key == Key.Z && e.KeyModifiers.HasFlag(KeyModifiers.Shift)) Redo_Click(null, new RoutedEventArgs());
        else if (e.Key == Key.Z) Undo_Click(null, new RoutedEventArgs());
        else if (e.Key == Key.Y) Redo_Click(null, new RoutedEventArgs());
        else return;
        e.Handled = true;
    }

    // --- Document ---
    private void Info(string s) => Status.Text = s;

    /// <summary>
    /// Shows only the exception message in a modal dialog; the stack trace is not displayed.
    /// </summary>
    private async Task Error(Exception ex) => await Dialogs.Message(this, "Fehler", ex.Message);

    public async Task OpenFile(string path)
    {
        // If the path cannot be normalized, the original string is used for the duplicate check.
        try { path = Path.GetFullPath(path); } catch { }
        // A file that is already open is not loaded a second time: a background tab is brought to
        // the front, and the current tab gets SaveCurLight.
        var already = _docs.FirstOrDefault(d => d.Path != null && SingleInstance.SameFile(d.Path, path));
        if (already != null) { if (already == _cur) { SaveCurLight(); } else { SwitchTo(already); Info($"{Path.GetFileName(path)} ist bereits geöffnet"); } return; }
        if (_busy) { Info("Bitte warten, es läuft noch eine Aufgabe …"); return; }
        // Remembers the previous tab so that, if loading fails after the new tab exists,
        // DropFailedTab can remove it and return to that tab.
        var backTab = _cur; DocState? newTab = null;
        try
        {
            var data = await FileIO.ReadAllBytesAsync(path);
            string? pw = null;
            // Geschützte PDFs: Kennwort abfragen (Drag&Drop, „Zuletzt geöffnet“, Dateiargument …)
            if (PdfOps.IsEncrypted(data))
                while (true)
                {
                    pw = await Dialogs.Prompt(this, "Geschützte PDF", $"„{Path.GetFileName(path)}“ ist kennwortgeschützt. Kennwort:", null, password: true, select: false);
                    if (pw == null) return;
                    try { data = PdfOps.Decrypt(data, pw); break; }
                    catch { await Dialogs.Message(this, "Falsches Kennwort", "Das Kennwort stimmt nicht."); }
                }
            { using var _eng = new PdfEngine(data); }
            BeginNewTab();
            newTab = _cur;
            // _path and _dirty are set before Load, because Load calls UpdateTitle, which reads
            // them.
            _path = path; _protectPw = pw; _dirty = false; Load(data, resetZoom: true);
            LoadForm(null);
            Info(Path.GetFileName(path) + (MacLayout ? " – " : " · ") + _eng!.PageCount + " Seiten" + (pw != null ? (MacLayout ? " – " : " · ") + "kennwortgeschützt" : ""));
            Nutzung.Dokument();
        }
        catch (Exception ex) { if (newTab != null) DropFailedTab(newTab, backTab); await Error(ex); }
    }

    private void Load(byte[] data, bool resetZoom = false, int keepPage = -1)
    {
        // Captures the scroll offset before the page list is rebuilt, so a reload that neither
        // resets the zoom nor jumps to a page can restore it.
        double off = Viewer.Offset.Y;
        _eng?.Dispose();
        _bytes = data;
        _eng = new PdfEngine(data);
        // The caches and the hover and selection state belong to the previous document and are
        // cleared with its engine.
        _annotCache.Clear();
        _selAnnot = null;
        _blockCache.Clear(); _hoverBlock = null;
        StartPane.IsVisible = false;
        UpdateTitle();
        Pages.Children.Clear();
        _pages.Clear();
        for (int i = 0; i < _eng.PageCount; i++)
        {
            var (w, h) = _eng.PageSize(i);
            // PtW and PtH are the page size in PDF points; Px converts them to DIPs.
            var pv = new PageView { Index = i, PtW = w, PtH = h };
            pv.Img = new Image { Stretch = Stretch.Fill };
            RenderOptions.SetBitmapInterpolationMode(pv.Img, BitmapInterpolationMode.HighQuality);
            pv.Overlay = new Canvas { Background = Brushes.Transparent };
            var shadow = new Border { Background = Brushes.White, IsHitTestVisible = false, BoxShadow = BoxShadows.Parse("0 3 16 0 #80000000") };
            // The child order sets the stacking: shadow, page image, edge border, and the overlay
            // on top. Only the image and the overlay take part in hit-testing.
            var root = new Grid { Background = Brushes.White };
            root.Children.Add(shadow);
            root.Children.Add(pv.Img);
            root.Children.Add(new Border { BorderBrush = PageEdge, BorderThickness = new Thickness(1.5), IsHitTestVisible = false });
            root.Children.Add(pv.Overlay);
            pv.Root = root;
            HookPage(pv);
            _pages.Add(pv);
            Pages.Children.Add(pv.Root);
            // Each page adds two children, its root and its label, so Pages.Children holds 2 ×
            // PageCount entries.
            Pages.Children.Add(PageLabel(i, _eng.PageCount));
        }
        ApplySizes();
        if (_singlePage) ApplySingleVisibility(keepPage >= 0 ? keepPage : 0);
        // The saved zoom is applied at Loaded priority, before the Background pass below scrolls
        // and renders with the final sizes.
        if (resetZoom) Dispatcher.UIThread.Post(ApplySavedZoom, DispatcherPriority.Loaded);
        BuildThumbs();
        Dispatcher.UIThread.Post(() =>
        {
            if (keepPage >= 0) ScrollToPage(keepPage);
            else if (_singlePage) ScrollToPage(_singlePageIndex);
            else if (!resetZoom) Viewer.Offset = new Vector(Viewer.Offset.X, off);
            RenderVisible();
        }, DispatcherPriority.Background);
        UpdateAiUi();
    }

    private void UpdateTitle()
    {
        // The name comes from the saved path, then from _suggested, then from the text for a new
        // document; a bullet marks unsaved changes.
        Title = (_path != null ? Path.GetFileName(_path) : (_suggested != null ? Path.GetFileName(_suggested) : L.T("Neues Dokument"))) + (_dirty ? " •" : "") + " – Norsavio";
        RefreshTabs();
    }
    /// <summary>
    /// Converts points (72 per inch) to DIPs (96 per inch) at the current zoom: an A4 width of 595
    /// pt at zoom 1 gives about 793 DIPs, and at zoom 1.5 about 1190.
    /// </summary>
    private double Px(double pt) => pt * _zoom * 96 / 72;
    // Skalierung des Bildschirms am Fenster (Multimonitor): v.a. Linux X11 liefert RenderScaling uneinheitlich.
    // Kette: TopLevel.RenderScaling → Window.RenderScaling → Bildschirm unter dem Fenster → 1.
    private double DevScale
    {
        // Null or non-positive values move on to the next source, and any exception from the
        // screen lookup is swallowed, so the result is always positive.
        get
        {
            var a = TopLevel.GetTopLevel(this)?.RenderScaling;
            if (a is > 0) return a.Value;
            if (RenderScaling > 0) return RenderScaling;
            try { var b = Screens?.ScreenFromVisual(this)?.Scaling; if (b is > 0) return b.Value; } catch { }
            return 1;
        }
    }
    // Zustandswechsel erkennen: Monitorwechsel / DPI-Wechsel (0.7.20).
    private void InitScaleTracking()
    {
        // _lastScale is the baseline that the position check compares against.
        _lastScale = DevScale;
        ScalingChanged += (_, _) => OnDisplayScaleChanged();
        // Fenster auf einen anderen Bildschirm verschoben: Skalierung vergleichen
        PositionChanged += (_, _) =>
        {
            // A tolerance of 1e-6 keeps ordinary moves on the same monitor from triggering a full
            // resize and re-render.
            if (Math.Abs(DevScale - _lastScale) > 1e-6) OnDisplayScaleChanged();
        };
        // X11/Wayland-Multimonitor: Scaling oft zu spät — Nachziehen beim Öffnen
        Opened += (_, _) => Dispatcher.UIThread.Post(OnDisplayScaleChanged, DispatcherPriority.Background);
        // The flag lets only the first layout pass post a scale check; later layouts return at
        // once.
        Viewer.LayoutUpdated += (_, _) => {
            if (_firstLayoutScaleCheckDone) return;
            _firstLayoutScaleCheckDone = true;
            Dispatcher.UIThread.Post(OnDisplayScaleChanged, DispatcherPriority.Background);
        };
    }
    private void OnDisplayScaleChanged()
    {
        _lastScale = DevScale;
        // DevScale is always positive, so -1 can never match it; no page counts as rendered at the
        // new scale.
        foreach (var pv in _pages) pv.RenderedScale = -1;
        ApplySizes();
        Dispatcher.UIThread.Post(RenderVisible, DispatcherPriority.Background);
    }
    // Größen in gerätepixel-genaue DIPs runden — sonst streiten sich Zeilen-Höhenquelle, Schatten, Rahmen (Sprung/Spring, 0.7.19)
    private double Snap(double dip) { var k = DevScale; return Math.Max(1, Math.Round(dip * k)) / k; }
}
