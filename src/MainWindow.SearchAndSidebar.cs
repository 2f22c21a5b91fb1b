/*
 * Builds and runs two parts of the main window: a command-palette popup under SearchBox and a left
 * sidebar that switches between a tool list and the page thumbnails. Each rebuild fills the
 * palette from tools, menu leaves, build commands and a closing document-search row, and the key
 * handler moves the selection, runs the picked row or falls back to searching the document. Code
 * that sets SearchBox.Text sets _searchSuppress around the write so text-change handling can tell
 * it apart from typing. Sidebar state is a string mode ("tools", "thumbs" or "none") that only
 * WinShowSide sets here, with _lastSideTab remembering the last real tab and UpdateWinRail syncing
 * the toggle buttons afterwards. BuildSearchPopup and BuildWinSide must run first, since most
 * other methods return early while their controls are still null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Norsavio.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Norsavio;

public partial class MainWindow : Window
{
    private void BuildSearchPopup()
    {
        // Each row is a three-column grid: icon, title cut with an ellipsis, and an optional hint
        // on the right; a null entry falls back to the "search" icon and an empty title.
        _searchList = new ListBox
        {
            Background = Avalonia.Media.Brushes.Transparent, BorderThickness = new Thickness(0), MaxHeight = 360,
            ItemTemplate = new FuncDataTemplate<WinSearchEntry>((e, _) =>
            {
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10 };
                var icon = LIcon(e?.Icon ?? "search", 16, 1.7, e?.Color);
                icon.VerticalAlignment = VerticalAlignment.Center;
                grid.Children.Add(icon);
                var title = new TextBlock { Text = e?.Title ?? "", FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis }; title.Classes.Add("pftext"); Grid.SetColumn(title, 1);
                grid.Children.Add(title);
                // The hint column is only added for a non-empty hint, so menu commands without a
                // shortcut get no right-hand text.
                if (!string.IsNullOrEmpty(e?.Hint))
                {
                    var h = new TextBlock { Text = e.Hint, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center }; h.Classes.Add("pfmute");
                    Grid.SetColumn(h, 2);
                    grid.Children.Add(h);
                }
                return new Border { Padding = new Thickness(8, 4), Child = grid };
            }),
        };
        // Runs whichever row is selected when the pointer is released over the list, the same path
        // Enter takes.
        _searchList.PointerReleased += (_, _) => WinRunSelectedSearch();
        // Anchored below SearchBox; light dismiss closes it on a click outside, without running
        // anything.
        _searchPopup = new Popup
        {
            PlacementTarget = SearchBox, Placement = PlacementMode.Bottom,
            HorizontalOffset = -8, VerticalOffset = 4, IsLightDismissEnabled = true,
            Child = new Border { Classes = { "pfpopup" }, Width = 380, Child = _searchList },
        };
    }
    private void WinSearchKeyDown(object? s, KeyEventArgs e)
    {
        // Escape closes the popup, leaves document-search mode and clears the box under
        // suppression, so the clear does not rebuild and reopen the list.
        if (e.Key == Key.Escape)
        {
            if (_searchPopup is not null) _searchPopup.IsOpen = false;
            _searchDocMode = false;
            if (!string.IsNullOrEmpty(SearchBox.Text)) { _searchSuppress = true; SearchBox.Text = ""; _searchSuppress = false; }
            e.Handled = true; return;
        }
        // Down stops at the last row: with 3 hits, index 2 stays 2; from -1 (nothing selected) it
        // goes to 0.
        if (e.Key == Key.Down && _searchHits.Count > 0)
        { _searchList!.SelectedIndex = Math.Min(_searchHits.Count - 1, _searchList.SelectedIndex + 1); e.Handled = true; return; }
        // Up stops at 0, and from -1 also lands on 0.
        if (e.Key == Key.Up && _searchHits.Count > 0)
        { _searchList!.SelectedIndex = Math.Max(0, _searchList.SelectedIndex - 1); e.Handled = true; return; }
        // Every other key is left to the TextBox for normal typing.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // In document-search mode Enter repeats the search for the trimmed text, and Shift+Enter
        // searches backwards instead of running a palette row.
        if (_searchDocMode && !string.IsNullOrWhiteSpace(SearchBox.Text))
        { WinDocSearch(SearchBox.Text.Trim(), e.KeyModifiers.HasFlag(KeyModifiers.Shift)); return; }
        if (_searchHits.Count > 0 && _searchList!.SelectedIndex >= 0)
        { WinRunSelectedSearch(); return; }
        // With no selected row but some text, Enter falls back to a forward document search.
        if (!string.IsNullOrWhiteSpace(SearchBox.Text)) WinDocSearch(SearchBox.Text.Trim());
    }
    private void WinRunSelectedSearch()
    {
        // Guards against an index outside _searchHits, which can happen when the list was rebuilt
        // or is empty.
        if (_searchList is null || _searchList.SelectedIndex < 0 || _searchList.SelectedIndex >= _searchHits.Count) return;
        var hit = _searchHits[_searchList.SelectedIndex];
        // Rows with KeepText leave the term in the box; the others clear it before the popup
        // closes, so the focus coming back to the box does not rebuild the list from stale text.
        if (!hit.KeepText) { _searchSuppress = true; SearchBox.Text = ""; _searchSuppress = false; }
        if (_searchPopup is not null) _searchPopup.IsOpen = false;
        // The row's action runs last, after the text is handled and the popup is closed.
        hit.Run();
    }
    /// <summary>
    /// Closes the popup, writes the term back into the box under suppression so it does not rebuild
    /// the palette, then starts the search with the direction flag.
    /// </summary>
    private void WinDocSearch(string term, bool back = false)
    {
        if (_searchPopup is not null) _searchPopup.IsOpen = false;
        _searchSuppress = true; SearchBox.Text = term; _searchSuppress = false;
        DoSearch(back);
    }

    /// <summary>
    /// showAll lets an empty term list every row, because Hit treats an empty query as a match.
    /// </summary>
    private void WinRebuildSearch(bool showAll)
    {
        if (_searchList is null || _searchPopup is null) return;
        var term = (SearchBox.Text ?? "").Trim();
        // Empty text without showAll only closes the popup and leaves _searchHits as it was.
        if (term.Length == 0 && !showAll) { _searchPopup.IsOpen = false; return; }
        bool Hit(string? s, string q) => q.Length == 0 || (s ?? "").Contains(q, StringComparison.OrdinalIgnoreCase);

        var rows = new List<WinSearchEntry>();
        // Tools whose names IsTaxToolName recognises are offered only when IsMkPro is true.
        foreach (var t in WinAllTools())
            if (!IsTaxToolName(t.Name) || IsMkPro)
                if (Hit(t.Name, term))
                    rows.Add(new WinSearchEntry(t.Icon, t.Name, "Werkzeug", t.Color, false, t.Run));
        foreach (var m in WinMenuCommands())
            if (Hit(m.Title, term)) rows.Add(m);
        // Collects tool names with trailing spaces and "…" removed, so "Rechnungen trennen …"
        // becomes "Rechnungen trennen"; a build command whose trimmed title is already in the set
        // is skipped, and HashSet.Add returning false also drops a second build command of the
        // same title. The set holds every tool, including ones hidden above.
        var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in WinAllTools()) shown.Add(t.Name.TrimEnd(' ', '…'));
        foreach (var sub in WinBuildCommands())
            if (Hit(sub.Title, term) && shown.Add(sub.Title.TrimEnd(' ', '…'))) rows.Add(sub);
        // The document-search row comes last and has KeepText set, so running it leaves the term
        // in the box.
        if (term.Length > 0)
            rows.Add(new WinSearchEntry("search", "Im Dokument suchen: „" + term + "“", "Enter", "#2563eb", true, () => WinDocSearch(term)));

        // _searchHits holds the same rows as the list in the same order, so SelectedIndex maps
        // straight to an entry.
        _searchHits.Clear(); _searchHits.AddRange(rows);
        _searchList.ItemsSource = rows;
        // The first row is preselected so Enter runs it without pressing Down.
        _searchList.SelectedIndex = rows.Count > 0 ? 0 : -1;
        _searchPopup.IsOpen = rows.Count > 0;
    }

    // Command-Palette: alle ausführbaren Menüpunkte (mit ⌨-Shortcut)
    private IEnumerable<WinSearchEntry> WinMenuCommands()
    {
        // Walks the menu tree recursively: submenu headers are not added, only leaf items with a
        // string header that are effectively enabled at this moment; separators and other
        // non-MenuItem items are skipped.
        var res = new List<WinSearchEntry>();
        if (_winMenu is null) return res;
        void Walk(IEnumerable<object?> items)
        {
            foreach (var raw in items)
            {
                if (raw is not MenuItem mi) continue;
                var title = (mi.Header as string) ?? "";
                if (mi.Items.Count > 0) { Walk(mi.Items); continue; }
                if (string.IsNullOrEmpty(title) || !mi.IsEffectivelyEnabled) continue;
                // The shortcut gesture, when set, becomes the row's hint text.
                var hint = mi.InputGesture?.ToString();
                res.Add(new WinSearchEntry("cmd", title, hint ?? "",
                    "#7C3AED", false, () =>
                    {
                        // Uses the item's Command with its parameter when present, otherwise
                        // raises Click so ordinary click handlers run.
                        if (mi.Command is not null) mi.Command.Execute(mi.CommandParameter);
                        else mi.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                    }));
            }
        }
        Walk(_winMenu.Items);
        return res;
    }

    /// <summary>
    /// Needs MainMenu to sit in a DockPanel; ThumbPane is taken out of its old parent and its local
    /// width and border values are cleared so the "pfside" style decides them inside the new
    /// sidebar.
    /// </summary>
    private void BuildWinSide()
    {
        if (MainMenu?.Parent is not DockPanel parent) return;
        var oldThumbParent = ThumbPane.Parent as Panel;
        if (oldThumbParent is not null) oldThumbParent.Children.Remove(ThumbPane);
        ThumbPane.ClearValue(WidthProperty); ThumbPane.ClearValue(Border.BorderBrushProperty); ThumbPane.ClearValue(Border.BorderThicknessProperty);
        DockPanel.SetDock(ThumbPane, Dock.Left);
        ThumbPane.Classes.Add("pfside");
        ThumbPane.IsVisible = false;

        _winToolPanel = new Border { Classes = { "pfside" } };
        var headGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 6, VerticalAlignment = VerticalAlignment.Center };
        _winSideBack = new Button { Content = LIcon("chev-left", 16, 1.8, null), Classes = { "pficon" }, IsVisible = false };
        ToolTip.SetTip(_winSideBack, "Zurück");
        // Back goes to the full tool list through WinShowTab.
        _winSideBack.Click += (_, _) => WinShowTab(_winTab);
        Grid.SetColumn(_winSideBack, 0); headGrid.Children.Add(_winSideBack);
        _winSideTitle = new TextBlock { Text = "Alle Werkzeuge", Classes = { "pftitle" }, IsVisible = false, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(_winSideTitle, 1); headGrid.Children.Add(_winSideTitle);
        _winSideHead = new Border { Classes = { "pfsidehead" }, Child = headGrid, IsVisible = false };
        _winToolBody = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        var scroll = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = _winToolBody };

        _winToolSuche = new TextBox { PlaceholderText = "Werkzeug suchen …", Margin = new Thickness(8, 8, 8, 4) };
        _winToolSuche.Classes.Add("pfsearch");
        // Filtering only runs while the tool list is shown; on a page opened by WinOpenPage the
        // box is hidden and typing would not apply.
        _winToolSuche.TextChanged += (_, _) => { if (_winPageKind != "list") return; BuildWinToolContent(null); };
        var leftStack = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        Grid.SetRow(_winToolSuche, 0); leftStack.Children.Add(_winToolSuche);
        Grid.SetRow(_winSideHead, 1); leftStack.Children.Add(_winSideHead);
        Grid.SetRow(scroll, 2); leftStack.Children.Add(scroll);
        _winToolPanel.Child = leftStack;

        _segTools = new ToggleButton { Classes = { "pfsegbtn" }, Content = "Werkzeuge", IsChecked = true };
        // Starts disabled; UpdateWinRail enables it once a document has pages.
        _segPages = new ToggleButton { Classes = { "pfsegbtn" }, Content = "Seiten", IsEnabled = false };
        _segTools.Click += (_, _) => WinPickSide("tools");
        _segPages.Click += (_, _) => WinPickSide("thumbs");
        var segGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        Grid.SetColumn(_segTools, 0); Grid.SetColumn(_segPages, 1);
        segGrid.Children.Add(_segTools); segGrid.Children.Add(_segPages);
        _winSegBar = new Border { Classes = { "pfseg" }, Child = segGrid };
        // The tool panel and ThumbPane share one grid cell, and WinShowSide keeps at most one of
        // them visible.
        var pairBox = new Grid();
        pairBox.Children.Add(_winToolPanel);
        pairBox.Children.Add(ThumbPane);
        var sideStack = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetRow(_winSegBar, 0); sideStack.Children.Add(_winSegBar);
        Grid.SetRow(pairBox, 1); sideStack.Children.Add(pairBox);
        // Inserted just before ViewerHost so the sidebar docks left ahead of the viewer; if
        // ViewerHost is not among the children it is appended.
        var idx = parent.Children.IndexOf(ViewerHost);
        DockPanel.SetDock(sideStack, Dock.Left);
        if (idx < 0) parent.Children.Add(sideStack);
        else parent.Children.Insert(idx, sideStack);
        _winLeft = sideStack;

        WinShowSide("tools");
    }

    /// <summary>
    /// A ToggleButton rather than a Button so UpdateWinRail can show which side mode is active.
    /// </summary>
    private ToggleButton RailToggle(string icon, string tip, Action click)
    {
        var b = new ToggleButton { Classes = { "pfrail" }, Content = LIcon(icon, 19, 1.7, null) };
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) => click();
        return b;
    }
    private Button RailButton(string icon, string tip, Action click)
    {
        var b = new Button { Classes = { "pfrail" }, Content = LIcon(icon, 19, 1.7, null) };
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) => click();
        return b;
    }

    private bool WinHasDoc => _eng is not null && _eng.PageCount > 0;

    /// <summary>
    /// Closes an open sidebar, or reopens the last tab ("tools" or "thumbs").
    /// </summary>
    private void ToggleSidebar()
    {
        if (_winSideMode != "none") WinShowSide("none");
        else WinShowSide(_lastSideTab);
    }

    private void ToggleWinSide(string mode)
    {
        // Clicking the button of the mode already shown closes the sidebar.
        if (_winSideMode == mode) { WinShowSide("none"); return; }
        WinPickSide(mode);
    }

    private void WinPickSide(string mode)
    {
        // Only real tabs are remembered, so closing with "none" keeps the previous tab for the
        // next reopen.
        if (mode is "tools" or "thumbs") _lastSideTab = mode;
        WinShowSide(mode);
    }

    private void WinShowSide(string mode)
    {
        // Any unknown mode becomes "none", and "thumbs" without a loaded document falls back to
        // "tools".
        if (mode is not ("tools" or "thumbs")) mode = "none";
        if (mode == "thumbs" && !WinHasDoc) mode = "tools";
        _winSideMode = mode;
        if (_winToolPanel is not null) _winToolPanel.IsVisible = mode == "tools";
        ThumbPane.IsVisible = mode == "thumbs";
        if (_winSegBar is not null) _winSegBar.IsVisible = mode != "none";
        _thumbsOn = mode == "thumbs";
        UpdateWinRail();
    }

    /// <summary>
    /// Reacts only when the has-document state changes, tracked in _sideHadDoc: a newly loaded
    /// document reopens thumbnails when the sidebar is open and that was the last tab, and a closed
    /// document moves an open thumbnail view to tools.
    /// </summary>
    private void WinSideDocChanged()
    {
        if (_winLeft is null) return;
        var hasDoc = WinHasDoc;
        if (hasDoc && !_sideHadDoc)
        {
            if (_winSideMode != "none" && _lastSideTab == "thumbs") WinShowSide("thumbs");
        }
        else if (!hasDoc && _winSideMode == "thumbs")
            WinShowSide("tools");
        _sideHadDoc = hasDoc;
        UpdateWinRail();
    }

    private void UpdateWinRail()
    {
        if (_segTools is not null) _segTools.IsChecked = _winSideMode == "tools";
        if (_segPages is not null) { _segPages.IsChecked = _winSideMode == "thumbs"; _segPages.IsEnabled = WinHasDoc; }
        if (_railTools is not null) _railTools.IsChecked = _winSideMode == "tools";
        if (_railPages is not null) _railPages.IsChecked = _winSideMode == "thumbs";
        // Checked only while the tools side is shown and _winTab is "Kommentieren".
        if (_railAnnot is not null) _railAnnot.IsChecked = _winSideMode == "tools" && _winTab == "Kommentieren";
        // Follows FormPane's visibility, not the side mode.
        if (_railForm is not null) _railForm.IsChecked = FormPane.IsVisible;
    }
    private void WinRefreshToolsIfVisible()
    {
        // Rebuilds the list only while it is on screen, so a page opened with WinOpenPage is not
        // replaced.
        if (_winSideMode == "tools" && _winPageKind == "list" && _winToolBody is not null) BuildWinToolContent(null);
    }

    private void WinShowTab(string tab)
    {
        // Resets the sidebar to the plain list: header and back button hidden, search box shown,
        // page kind "list".
        _winTab = "Alle Werkzeuge";
        WinShowSide("tools");
        if (_winSideTitle is not null) { _winSideTitle.Text = "Alle Werkzeuge"; _winSideTitle.IsVisible = false; }
        if (_winSideBack is not null) _winSideBack.IsVisible = false;
        if (_winSideHead is not null) _winSideHead.IsVisible = false;
        _winPageKind = "list";
        if (_winToolSuche is not null) _winToolSuche.IsVisible = true;
        BuildWinToolContent(null);
        UpdateWinRail();
    }

    // Die Liste „Alle Werkzeuge“, gefiltert mit filter oder dem Suchfeld der Seitenleiste. Die
    // Steuer-Werkzeuge stehen nur mit Pro in der Liste, die KI-Einträge nur, wenn KI an ist.
    private void BuildWinToolContent(string? filter)
    {
        // A non-null filter takes precedence over the sidebar search box; nothing is built while a
        // page other than the list is shown.
        if (_winToolBody is null || _winPageKind != "list") return;
        _winToolBody.Children.Clear();
        var q = (filter ?? _winToolSuche?.Text ?? "").Trim();
        bool Hit(string name) => q.Length == 0 || name.Contains(q, StringComparison.OrdinalIgnoreCase);
        // Names must match exactly, trailing "…" included; matching tools go to the G-Tools group
        // and the rest to Werkzeuge.
        string[] gTools = { "ESt-Belege …", "Rechnungen trennen …", "PK-Telvimex …", "Equatex-Aktien …", "Infoblatt für Sekretariat …" };
        var all = WinAllTools().Where(t => Hit(t.Name) && (!IsTaxToolName(t.Name) || IsMkPro)).ToList();
        // Stays true until a group with entries is written, giving the first header a smaller top
        // margin and signalling the empty case at the end.
        bool first = true;
        void Group(string header, List<WinTool> tools)
        {
            if (tools.Count == 0) return;
            AddGroupHeader(_winToolBody, header, first);
            first = false;
            AddTools(_winToolBody, tools);
        }
        Group("Werkzeuge", all.Where(t => !gTools.Contains(t.Name)).ToList());
        Group("G-Tools", all.Where(t => gTools.Contains(t.Name)).ToList());
        // The KI group appears only when AiUiOn is true and is filtered by the same query.
        if (AiUiOn)
            Group("KI", new List<WinTool>
            {
                new("message-square", "KI-Chat", "#7C3AED", "", ToggleAiChat),
                new("list-ordered", "Zusammenfassung …", "#7C3AED", "", () => AiSummary_Click(null, new RoutedEventArgs())),
            }.Where(t => Hit(t.Name)).ToList());
        // No group had entries, so a single placeholder line is shown.
        if (first)
            _winToolBody.Children.Add(new TextBlock { Text = "Kein Werkzeug gefunden", Classes = { "pfmute" }, Margin = new Thickness(10, 8) });
    }

    /// <summary>
    /// Switches to the tools side, shows the header with title and back button, sets _winPageKind
    /// so the list code and the search box leave the body alone, then lets build fill the cleared
    /// body.
    /// </summary>
    private void WinOpenPage(string title, string tab, string kind, Action<StackPanel> build)
    {
        WinShowSide("tools");
        if (_winSideTitle is not null) { _winSideTitle.Text = title; _winSideTitle.IsVisible = true; }
        if (_winSideBack is not null) _winSideBack.IsVisible = true;
        if (_winSideHead is not null) _winSideHead.IsVisible = true;
        _winPageKind = kind;
        _winToolBody.Children.Clear();
        if (_winToolSuche is not null) _winToolSuche.IsVisible = false;
        build(_winToolBody);
        UpdateWinRail();
    }

    /// <summary>
    /// Looks the key up on the window first, then on the application, and falls back to gray when
    /// neither yields a brush.
    /// </summary>
    private IBrush ResourceBrush(string key)
        => this.FindResource(key) as IBrush
           ?? Avalonia.Application.Current?.FindResource(key) as IBrush ?? Avalonia.Media.Brushes.Gray;
    private void AddHeader(StackPanel body, string text)
    {
        // The text is shown upper-cased with the "pfh" style.
        var h = new TextBlock { Text = text.ToUpperInvariant() }; h.Classes.Add("pfh"); body.Children.Add(h);
    }

    /// <summary>
    /// The first group gets a top margin of 4, later groups 8, to space them apart.
    /// </summary>
    private void AddGroupHeader(StackPanel body, string text, bool first = false)
    {
        var h = new TextBlock { Text = text, Classes = { "pfgroup" },
            Margin = first ? new Thickness(8, 4, 8, 1) : new Thickness(8, 8, 8, 1) };
        // The G-Tools header is coloured blue only when IsMkPro is true.
        if (text == "G-Tools" && IsMkPro) h.Foreground = MkDesign.MkBlueBrush;
        body.Children.Add(h);
    }
}
