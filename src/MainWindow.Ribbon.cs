/*
 * Builds the window's header for two layouts. BuildMac assembles a header row, a tab row and a
 * horizontally scrolling band of per-tab ribbon rows. BuildWin assembles a custom title strip that
 * takes over the menu bar, quick-access buttons, search, a theme switch and, when enabled, its own
 * window buttons. The theme helpers resolve the look in a fixed order: the NORSAVIO_THEME
 * variable, then the --light/--dark start switches, then the stored setting. The title-bar helpers
 * read flags that WinInitTitleBar sets, so it must run before BuildWinTitleStrip, and they keep
 * the strip's padding in step with the window state.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Norsavio;

public partial class MainWindow
{
    /// <summary>
    /// Builds the shared quick-access strip (save, print, undo, redo, sidebar, full screen); mac
    /// only changes the shortcut text in the tooltips, not the commands.
    /// </summary>
    private Avalonia.Controls.Control QuickAccess(bool mac)
    {
        // Formats a shortcut letter for the tooltip text, e.g. "S" becomes "⌘S" on macOS and
        // "Strg+S" elsewhere.
        string K(string k) => mac ? "⌘" + k : "Strg+" + k;
        var bar = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 2, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        bar.Children.Add(QuickAccessButton("save", "Speichern (" + K("S") + ")", Save_Click));
        bar.Children.Add(QuickAccessButton("printer", "Drucken (" + K("P") + ")", Print_Click));
        // An empty Border with the "qsep" class serves as a visual divider between the button
        // groups.
        bar.Children.Add(new Avalonia.Controls.Border { Classes = { "qsep" } });
        bar.Children.Add(QuickAccessButton("undo-2", "Rückgängig (" + K("Z") + ")", Undo_Click));
        // Redo and full screen use different key combinations per platform, so their tooltip text
        // is written out in full rather than built with K.
        bar.Children.Add(QuickAccessButton("redo-2", mac ? "Wiederholen (⇧⌘Z)" : "Wiederholen (Strg+Y)", Redo_Click));
        bar.Children.Add(new Avalonia.Controls.Border { Classes = { "qsep" } });
        bar.Children.Add(QuickAccessButton("panel-left", "Seitenleiste ein/aus (" + K("M") + ")", ToggleThumbs_Click));
        bar.Children.Add(QuickAccessButton("maximize", mac ? "Vollbild (⌃⌘F)" : "Vollbild (F11)", FullScreen_Click));
        return bar;
    }

    /// <summary>
    /// Copies a menu entry for a second menu so the original can stay where it is, since an
    /// Avalonia control can only have one parent; any object that is not a MenuItem becomes a
    /// Separator.
    /// </summary>
    private static object CloneItem(object o)
    {
        if (o is not Avalonia.Controls.MenuItem m) return new Avalonia.Controls.Separator();
        // Only the header, input gesture and enabled state are copied; the copy keeps that enabled
        // state as it was at cloning time.
        var c = new Avalonia.Controls.MenuItem { Header = m.Header, InputGesture = m.InputGesture, IsEnabled = m.IsEnabled };
        // Submenus are cloned recursively; a leaf instead forwards its click by raising ClickEvent
        // on the original item, so every handler attached to the original runs.
        if (((Avalonia.Controls.ItemsSourceView)m.Items).Count > 0)
            foreach (object x in m.Items) c.Items.Add(CloneItem(x));
        else
            c.Click += (_, _) => m.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.MenuItem.ClickEvent));
        return c;
    }

    /// <summary>
    /// Builds the macOS-style header from four stacked parts: the logo/title row, the tab row, the
    /// scrolling ribbon band and the document tabs.
    /// </summary>
    private Avalonia.Controls.Control BuildMac()
    {
        var head = new Avalonia.Controls.DockPanel { Classes = { "machead" } };
        var tools = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        tools.Children.Add(Logo(26));
        tools.Children.Add(QuickAccess(mac: true));
        var doc = new Avalonia.Controls.StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, MaxWidth = 220 };
        // The title and subtitle blocks are kept in fields so the header can refresh them later;
        // the title is cut with an ellipsis at the 220 pixel width cap.
        doc.Children.Add(_hdrTitle = new Avalonia.Controls.TextBlock
            { FontWeight = Avalonia.Media.FontWeight.SemiBold, FontSize = 13,
              TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
        doc.Children.Add(_hdrSub = new Avalonia.Controls.TextBlock { FontSize = 11, Opacity = 0.6 });
        tools.Children.Add(doc);
        Avalonia.Controls.DockPanel.SetDock(tools, Avalonia.Controls.Dock.Left);
        head.Children.Add(tools);
        // rechts: Export + Suche, rechts angedockt
        var right = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 4, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        // The export button has an empty action because its flyout, filled below, opens on click
        // and provides the real commands.
        var shareBtn = Btn("share", null, "Exportieren", () => { }, false, 16);
        var expFly = new Avalonia.Controls.MenuFlyout();
        foreach (var (lab, h) in new (string, EventHandler<RoutedEventArgs>)[] {
            ("Als Word-Dokument (.docx)…", ExportWord_Click),
            ("Als Bilder (PNG/JPG)…", ExportImages_Click),
            ("Als Webseite (.html)…", ExportHtml_Click) })
        { var mi = new Avalonia.Controls.MenuItem { Header = lab }; mi.Click += h; expFly.Items.Add(mi); }
        shareBtn.Flyout = expFly;
        right.Children.Add(shareBtn);
        SearchBox.Width = 180;
        right.Children.Add(SearchBox);
        var hdr2 = new Avalonia.Controls.DockPanel { Classes = { "wintabs" } };

        // „Datei" mit dem Inhalt des Datei-Menüs der Menüleiste
        var fileBtn = new Avalonia.Controls.Button { Content = "Datei ▾", Classes = { "filebtn", "mac" }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        _fileBtn = fileBtn;
        var fileFly = new Avalonia.Controls.MenuFlyout
            { Placement = Avalonia.Controls.PlacementMode.BottomEdgeAlignedLeft };
        {
            // Finds the menu-bar item whose header reads "Datei" once underscores are removed, so
            // an access-key header like "_Datei" still matches; a non-string header counts as
            // empty, and no match leaves the flyout empty.
            var fileMenu = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<Avalonia.Controls.MenuItem>(MainMenu.Items),
                x => ((x.Header as string) ?? "").Replace("_", "") == "Datei");
            if (fileMenu != null) foreach (object it in (Avalonia.Controls.ItemsSourceView)fileMenu.Items) fileFly.Items.Add(CloneItem(it));
        }
        fileBtn.Flyout = fileFly;
        var tabRow = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
            Margin = new Avalonia.Thickness(10, 0, 0, 0) };
        tabRow.Children.Add(fileBtn);
        // Each tab gets a toggle button registered in _modeBtns under its name, so other code can
        // look the button up by mode.
        foreach (string m in Tabs)
        {
            var tb = new Avalonia.Controls.Primitives.ToggleButton { Content = m, Classes = { "wtab" } };
            // The shortcut number is the tab's position plus one, e.g. the second entry in Tabs
            // shows "⌥⌘2"; Array.IndexOf returns the first match, so duplicate names would share a
            // number.
            Avalonia.Controls.ToolTip.SetTip(tb, m + " (⌥⌘" + (Array.IndexOf(Tabs, m) + 1) + ")");
            tb.Click += (_, _) => SetMode(m, Modes.Contains(m));
            _modeBtns[m] = tb; tabRow.Children.Add(tb);
        }
        // The right-hand group is docked and added before the tab row, so the tab row, added last,
        // receives the remaining width.
        Avalonia.Controls.DockPanel.SetDock(right, Avalonia.Controls.Dock.Right);
        hdr2.Children.Add(right);
        hdr2.Children.Add(tabRow);
        // All ribbon rows go into one Panel and overlap in the same cell; each is also stored in
        // _ctxRows so it can be found by tab name.
        var ctx = new Avalonia.Controls.Panel();
        foreach (string m in Tabs)
        {
            var row = Row(Ribbon(m, true), true);
            row.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
            row.Margin = new Avalonia.Thickness(4, 0, 0, 0);
            _ctxRows[m] = row;
            ctx.Children.Add(row);
        }
        _ctxHost = ctx;

        var tip = new Avalonia.Controls.TextBlock { Text = "Tipp: Seiten in der Seitenleiste ziehen = verschieben, Rechtsklick = Menü",
            Opacity = 0.5, FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 200,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(10, 0, 4, 0) };
        // Requires a "Bearbeiten" entry in Tabs whose row is a StackPanel; otherwise the
        // dictionary lookup or the cast throws here.
        var bear = (Avalonia.Controls.StackPanel)_ctxRows["Bearbeiten"];
        bear.Children.Add(tip);

        // Werkzeugband scrollt waagrecht
        var ribScroll = new Avalonia.Controls.ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = ctx
        };
        // A width change in the edit row can change the space available to the title bar, so the
        // search width is recomputed.
        bear.SizeChanged += (_, _) => WinUpdateSearchLayout();

        // Pins the row panel's minimum height to the scroll viewer's height, so shorter ribbon
        // rows still fill the band.
        ribScroll.SizeChanged += (_, _) => _ctxHost.MinHeight = ribScroll.Bounds.Height;

        var col = new Avalonia.Controls.StackPanel();
        col.Children.Add(new Avalonia.Controls.Border { Classes = { "headbar" }, Child = head });
        col.Children.Add(new Avalonia.Controls.Border { Classes = { "tabbar" }, Child = hdr2 });
        col.Children.Add(new Avalonia.Controls.Border { Classes = { "ribbon" }, Child = ribScroll });
        col.Children.Add(BuildDocTabs());   // macOS: Buchreiter knapp unter der Titelzeile
        _tabBar.Classes.Add("mac");
        // The header subscriptions and the initial SetMode run only after every tab button and
        // ribbon row has been registered in _modeBtns and _ctxRows.
        HookHeader(); SetMode(DefaultMode, false);
        return col;
    }

    // ---------------- gemeinsame Kopfzeile (macOS) ----------------
    private void HookHeader()
    {
        // Titel + Seitenangabe spiegeln
        PropertyChanged += (_, e) => { if (e.Property == Avalonia.Controls.Window.TitleProperty) UpdateHeaderInfo(); };
        // Refreshes whenever the page box or the page count text changes; each call of HookHeader
        // adds another set of these handlers.
        PageBox.PropertyChanged += (_, e) => { if (e.Property == Avalonia.Controls.TextBox.TextProperty) UpdateHeaderInfo(); };
        PageCountText.PropertyChanged += (_, e) => { if (e.Property == Avalonia.Controls.TextBlock.TextProperty) UpdateHeaderInfo(); };
        // Fills the header once right away, because the handlers fire only on later changes.
        UpdateHeaderInfo();
    }

    // ---------------- Windows-Titelzeile ----------------

    /// <summary>Ist die Oberfläche gerade dunkel? (ThemeVariant, nicht Betriebssystem!)</summary>
    private static bool WinDark => Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    /// <summary>Darstellung setzen: dunkel, hell oder wie das System.</summary>
    private static void SetThemeMode(string modus)
    {
        // Without an Application instance there is nothing to set, so the call does nothing.
        if (Application.Current == null) return;
        // Any value other than "dunkel" or "hell", including unknown strings, falls back to the
        // system variant.
        Application.Current.RequestedThemeVariant = modus switch
        {
            "dunkel" => ThemeVariant.Dark,
            "hell" => ThemeVariant.Light,
            _ => ThemeVariant.Default,      // "system" = ThemeVariant.Default → folgt dem OS
        };
    }

    // Umgebungsvariable NORSAVIO_THEME und die Startschalter --light/--dark gehen vor der
    // gespeicherten Einstellung.
    private static string? ForcedTheme =>
        Environment.GetEnvironmentVariable("NORSAVIO_THEME") is "hell" or "dunkel" ? Environment.GetEnvironmentVariable("NORSAVIO_THEME")
        : Array.IndexOf(Environment.GetCommandLineArgs(), "--light") >= 0 ? "hell"
        : Array.IndexOf(Environment.GetCommandLineArgs(), "--dark") >= 0 ? "dunkel" : null;
    /// <summary>
    /// For example, if NORSAVIO_THEME is unset and --dark was passed, this yields "dunkel" whatever
    /// AppSettings.Theme holds; if both switches are given, --light wins because it is checked
    /// first.
    /// </summary>
    private static string ThemeMode => ForcedTheme ?? AppSettings.Theme;

    /// <summary>Fenster-Darstellung einmalig anwenden + Hook, falls die App den Schalter von außen dreht.</summary>
    private void InitWindowTheme()
    {
        // The theme is applied on every call, while the guard below makes sure the change handlers
        // are attached only once.
        SetThemeMode(ThemeMode);
        if (_themeHook || Application.Current == null) return;
        _themeHook = true;
        // Both the resolved variant and the requested variant are watched, so the icon also
        // updates when the OS theme changes while "system" is selected.
        Application.Current.ActualThemeVariantChanged += (_, _) => UpdateThemeIcon();
        Application.Current.PropertyChanged += (_, e) =>
        {
            if (e.Property == Application.RequestedThemeVariantProperty) UpdateThemeIcon();
        };
    }

    /// <summary>System → Hell → Dunkel → System weiterschalten.</summary>
    private void WinCycleTheme()
    {
        // The cycle goes from "system" to "hell" to "dunkel"; any other stored value, including an
        // unknown one, restarts at "system".
        string neu = ThemeMode switch { "system" => "hell", "hell" => "dunkel", _ => "system" };
        // While the variable or a start switch forces a theme, ThemeMode keeps returning it, so
        // clicking switches the look for this session only and does not advance the cycle.
        if (ForcedTheme == null)
            AppSettings.Theme = neu;               // nur speichern, wenn nichts von außen festlegt
        SetThemeMode(neu);
        UpdateThemeIcon();
    }

    /// <summary>Der Schalter zeigt den AKTUELLEN Modus: Monitor|Mond|Sonne + Beschriftung.</summary>
    private void UpdateThemeIcon()
    {
        // The button exists only after BuildWinTitleStrip has run, so earlier calls do nothing.
        if (_themeBtn == null) return;
        string modus = ThemeMode;
        // "system" shows a monitor, "dunkel" a moon, and any other value a sun.
        _themeBtn.Content = LIcon(
            modus == "system" ? "monitor" : (modus == "dunkel" ? "moon" : "sun"),
            17, 1.6, null);
        string label = modus switch { "dunkel" => "Dunkel", "hell" => "Hell", _ => "Wie das System" };
        Avalonia.Controls.ToolTip.SetTip(_themeBtn, L.T("Design") + ": " + L.T(label) + " – " + L.T("Klick schaltet weiter: System, Hell, Dunkel"));
    }

    /// <summary>
    /// Order matters here: the theme and the title-bar flags must be set before the title strip
    /// reads them, and BuildWinMenu must move the menus before the strip places that menu.
    /// </summary>
    private Avalonia.Controls.Control BuildWin()
    {
        InitWindowTheme();
        WinInitTitleBar();
        var menu = _winMenu = BuildWinMenu();
        var titleStrip = BuildWinTitleStrip(menu);
        var tabs = BuildDocTabs();
        tabs.Classes.Add("win");
        _winTopStripeHost = new Avalonia.Controls.StackPanel { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        var head = new Avalonia.Controls.StackPanel { Children = { _winTopStripeHost, titleStrip, tabs } };
        _winTitleRoot = new Avalonia.Controls.Border { Classes = { "pfchrome" }, Child = head };
        // Gives the status bar its chrome style only when it sits in a DockPanel inside a Border;
        // otherwise it keeps its current look.
        if (Status.Parent is Avalonia.Controls.DockPanel statusDock
            && statusDock.Parent is Avalonia.Controls.Border statusBorder)
            statusBorder.Classes.Add("pfstatus");
        Viewer.Classes.Add("pfviewer");
        BuildWinSide();
        BuildAiUi();
        SetMode(DefaultMode, false);
        // Starts with the select tool checked and runs its click handler directly, so the tool
        // state matches the checked button.
        TSelect.IsChecked = true;
        Tool_Click(TSelect, new Avalonia.Interactivity.RoutedEventArgs());
        WinShowTab("Alle Werkzeuge");   // ganze Palette, egal in welchem Modus man startet
        if (!AppSettings.ToolsVisible) WinShowSide("none");   // Seitenleiste + Zeile versteckt starten
        SizeChanged += (_, _) => WinUpdateSearchLayout();
        // Bounds are still zero before the window opens, and WinUpdateSearchLayout returns early
        // in that case, so both layout updates run again once the window is shown.
        Opened += (_, _) =>
        {
            WinUpdateSearchLayout();
            WinUpdateTitleBarPadding();
        };
        WinUpdateSearchLayout();
        WinUpdateTitleBarPadding();
        UpdateAiUi();
        return _winTitleRoot;
    }

    /// <summary>Menüleiste der Titelzeile: die neu eingeordneten Menüs des alten Hauptmenüs
    /// (BuildMenus) und das Hilfe-Menü ziehen hierher um.</summary>
    private Avalonia.Controls.Menu BuildWinMenu()
    {
        var menu = new Avalonia.Controls.Menu { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        // The items are copied into a list first, because removing them while looping over the
        // live collection would throw. They are moved rather than cloned, so MainMenu ends up
        // empty.
        foreach (var it in MainMenu.Items.Cast<object>().ToList())
        {
            MainMenu.Items.Remove(it);
            menu.Items.Add(it);
        }
        (HelpMenu.Parent as Avalonia.Controls.ItemsControl)?.Items.Remove(HelpMenu);
        menu.Items.Add(HelpMenu);
        // _winFileMenu stays null if no top-level entry is titled "Datei".
        _winFileMenu = menu.Items.OfType<Avalonia.Controls.MenuItem>().FirstOrDefault(m => MenuHeaderText(m) == "Datei");
        return menu;
    }

    /// <summary>Erste Titelzeile: Logo, Menü, Suche, Design-Schalter und – ohne
    /// Systemrahmen – die eigenen Fensterknöpfe.</summary>
    private Avalonia.Controls.Control BuildWinTitleStrip(Avalonia.Controls.Menu menu)
    {
        // LastChildFill lets the child added last, the search host, take all width left over
        // between the left and right groups.
        var bar = new Avalonia.Controls.DockPanel { Height = 40, LastChildFill = true };
        var left = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 6, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        // macOS: Platz für die Verkehrslichter, die in die Titelzeile ragen.
        _macTrafficPad = new Avalonia.Controls.Border { Width = 72, IsVisible = _macTitlebar };
        left.Children.Add(_macTrafficPad);
        _winRow1LogoHost = new Avalonia.Controls.Panel { Margin = new Avalonia.Thickness(8, 0, 0, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        left.Children.Add(_winRow1LogoHost);   // ApplyMkDesign setzt das Logo
        left.Children.Add(menu);
        left.Children.Add(QuickAccess(mac: OperatingSystem.IsMacOS()));
        Avalonia.Controls.DockPanel.SetDock(left, Avalonia.Controls.Dock.Left);
        bar.Children.Add(left);

        var right = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 4, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(4, 0, 6, 0) };
        _themeBtn = new Avalonia.Controls.Button { Classes = { "pficon" } };
        _themeBtn.Click += Theme_Click;
        right.Children.Add(_themeBtn);
        // Called right after the button is created so it has an icon and tooltip before its first
        // click.
        UpdateThemeIcon();
        // The window buttons exist only when _showWinButtons is set; otherwise _winMaxBtn stays
        // null and WinUpdateWindowButtons returns early.
        if (_showWinButtons)
        {
            var min = new Avalonia.Controls.Button { Classes = { "pficon" }, Content = "—" };
            Avalonia.Controls.ToolTip.SetTip(min, "Minimieren");
            min.Click += (_, _) => MinimizeWindow();
            _winMaxBtn = new Avalonia.Controls.Button { Classes = { "pficon" } };
            // Toggles between maximized and normal; from any other state, such as minimized or
            // full screen, a click maximizes.
            _winMaxBtn.Click += (_, _) => WindowState = WindowState == Avalonia.Controls.WindowState.Maximized
                ? Avalonia.Controls.WindowState.Normal : Avalonia.Controls.WindowState.Maximized;
            var close = new Avalonia.Controls.Button { Classes = { "pficon", "danger" }, Content = LIcon("x", 16, 1.6) };
            Avalonia.Controls.ToolTip.SetTip(close, "Schließen");
            close.Click += (_, _) => Close();
            right.Children.Add(min); right.Children.Add(_winMaxBtn); right.Children.Add(close);
            WinUpdateWindowButtons();
        }
        Avalonia.Controls.DockPanel.SetDock(right, Avalonia.Controls.Dock.Right);
        bar.Children.Add(right);

        // Die Suche füllt die Mitte; WinUpdateSearchLayout gibt ihr die Breite.
        var searchHost = new Avalonia.Controls.Grid { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(12, 0) };
        var searchIcon = new Avalonia.Controls.Button { Classes = { "pficon" }, Content = LIcon("search", 15, 1.7),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        Avalonia.Controls.ToolTip.SetTip(searchIcon, "Werkzeuge und Befehle suchen (" + ShortcutText("K", OperatingSystem.IsMacOS()) + ")");
        searchIcon.Click += SearchIcon_Click;
        // SearchBox is one shared control; here it is re-centered and its text, focus and key
        // events are hooked for the title-strip search.
        SearchBox.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        SearchBox.Margin = new Avalonia.Thickness(0);
        SearchBox.TextChanged += SearchBox_TextChanged;
        SearchBox.GotFocus += SearchBox_GotFocus;
        SearchBox.LostFocus += SearchBox_LostFocus;
        SearchBox.KeyDown += WinSearchKeyDown;
        var searchRow = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 2,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Children = { searchIcon, SearchBox } };
        searchHost.Children.Add(searchRow);
        searchHost.SizeChanged += SearchHost_SizeChanged;
        bar.Children.Add(searchHost);
        _winSearchHost = searchHost;
        // BuildSearchPopup must set _searchPopup before the next line, which asserts that it is
        // not null.
        BuildSearchPopup();
        // In the tree, so the popup takes the window's styles and resources.
        searchHost.Children.Add(_searchPopup!);
        bar.LayoutUpdated += TitleBar_LayoutChanged;
        return bar;
    }

    /// <summary>Breite der Suche nach dem Platz in der Titelzeile; beim Tippen breiter.</summary>
    private void WinUpdateSearchLayout()
    {
        if (_winSearchHost == null) return;
        // The 40 pixels kept back leave room for the search icon. For example, a 500 pixel host
        // gives 460 of room; unexpanded the target is 280, so the width becomes 280.
        double room = _winSearchHost.Bounds.Width - 40;
        if (room <= 0) return;
        double want = _winSearchExpanded ? 460 : 280;
        // The 120 pixel floor holds even when room is smaller: a 100 pixel host gives 60 of room,
        // yet the width becomes 120.
        double w = Math.Max(120, Math.Min(want, room));
        // The width is written only when it changes by more than half a pixel, which avoids
        // needless re-layout from a method that runs on size changes.
        if (Math.Abs(SearchBox.Width - w) > 0.5) SearchBox.Width = w;
    }

    /// <summary>Eigener Maximieren-Knopf: Symbol und Tipp nach dem Fensterzustand.</summary>
    private void WinUpdateWindowButtons()
    {
        if (_winMaxBtn == null) return;
        bool max = WindowState == Avalonia.Controls.WindowState.Maximized;
        _winMaxBtn.Content = max ? "❐" : "☐";
        Avalonia.Controls.ToolTip.SetTip(_winMaxBtn, max ? "Wiederherstellen" : "Maximieren");
    }

    /// <summary>Fokus in die Suche; commands zeigt gleich alle Befehle und Werkzeuge.</summary>
    private void WinFocusSearch(bool commands)
    {
        SearchBox.Focus();
        // Selecting the existing text means the next keystroke replaces the previous query.
        SearchBox.SelectAll();
        if (commands) WinRebuildSearch(true);
    }

    /// <summary>Titelzeile einrichten: auf macOS und Windows ragt der Fensterinhalt
    /// in den Titelbereich (Windows: eigene Knöpfe in der Titelzeile).</summary>
    private void WinInitTitleBar()
    {
        // Only Windows with the Windows layout gets the custom title bar; on Linux the OS frame
        // stays. For example, with NORSAVIO_WINCHROME=1 on Linux, the own window buttons are shown
        // while the system frame remains.
        _winCustomTitlebar = !MacLayout && OperatingSystem.IsWindows();
        // _macTitlebar can be forced on another OS with NORSAVIO_MACCHROME=1, and it always
        // suppresses the own window buttons.
        _macTitlebar = OperatingSystem.IsMacOS() || Environment.GetEnvironmentVariable("NORSAVIO_MACCHROME") == "1";
        _showWinButtons = !_macTitlebar && (_winCustomTitlebar
            || Environment.GetEnvironmentVariable("NORSAVIO_WINCHROME") == "1");
        // Linux: Betriebssystem-Rahmen bleibt
        if (OperatingSystem.IsMacOS())
        {
            ExtendClientAreaToDecorationsHint = true;     // die Titelzeile rückt hinter die Verkehrslichter
            ExtendClientAreaTitleBarHeightHint = 40;
        }
        else if (_winCustomTitlebar)
        {
            // Windows: nur der Rahmen bleibt — Minimieren/Maximieren/Schließen
            // sitzen in der eigenen Titelzeile
            ExtendClientAreaToDecorationsHint = true;
            WindowDecorations = Avalonia.Controls.WindowDecorations.BorderOnly;
            ExtendClientAreaTitleBarHeightHint = 40;
        }
        if (_macTitlebar)
        {
            PropertyChanged += (_, e) =>
            {
                // In full screen the traffic lights are not shown, so the spacer that makes room
                // for them is hidden too.
                if (e.Property == Avalonia.Controls.Window.WindowStateProperty && _macTrafficPad != null)
                    _macTrafficPad.IsVisible = WindowState != Avalonia.Controls.WindowState.FullScreen;
            };
        }
        if (_showWinButtons)
            PropertyChanged += (_, e) =>
            {
                // A change of window state updates the maximize icon and re-queues the padding;
                // the margin properties matter only with the custom title bar.
                if (e.Property == Avalonia.Controls.Window.WindowStateProperty)
                {
                    WinUpdateWindowButtons();
                    WinQueueTitleBarPadding();
                }
                else if (_winCustomTitlebar
                    && (e.Property == Avalonia.Controls.Window.OffScreenMarginProperty
                        || e.Property == Avalonia.Controls.Window.WindowDecorationMarginProperty))
                    WinQueueTitleBarPadding();
            };
    }

    /// <summary>Innenabstand der Titelleiste gilt für jede Fenstergröße; beim
    /// Maximieren braucht zusätzlich die Sichtbox den Wert des Fenster-Managers,
    /// weil dieses Fenster keinen Systemrahmen mehr besitzt.</summary>
    private void WinQueueTitleBarPadding()
    {
        // Several property changes in a row lead to a single padding update at Background
        // priority; the flag is cleared before the update runs, so later changes can queue again.
        if (_winTitlePadQueued) return;
        _winTitlePadQueued = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _winTitlePadQueued = false;
            WinUpdateTitleBarPadding();
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void WinUpdateTitleBarPadding()
    {
        // Padding is managed only with the custom title bar and only when MainMenu's parent is a
        // DockPanel; otherwise the method returns without change.
        if (!_winCustomTitlebar) return;
        if (MainMenu.Parent is not Avalonia.Controls.DockPanel titleBar) return;
        var padding = new Avalonia.Thickness(0);
        if (WindowState == Avalonia.Controls.WindowState.Maximized)
        {
            // When maximized, OffScreenMargin is used if any side is positive, otherwise
            // WindowDecorationMargin. Negative sides are clamped to 0, e.g. an off-screen margin
            // of 8 on each side gives a padding of 8; when not maximized the padding is 0.
            var m = OffScreenMargin;
            if (m.Left <= 0 && m.Top <= 0 && m.Right <= 0 && m.Bottom <= 0)
                m = WindowDecorationMargin;
            padding = new Avalonia.Thickness(Math.Max(0, m.Left), Math.Max(0, m.Top),
                                            Math.Max(0, m.Right), Math.Max(0, m.Bottom));
        }
        // The margin is assigned only when it differs, so repeated calls do not trigger extra
        // layout passes.
        if (titleBar.Margin != padding) titleBar.Margin = padding;
    }
}
