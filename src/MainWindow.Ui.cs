/*
 * Sets up window-level tab handling and builds the document tab bar. InitTabs records the last
 * window state that is not minimized, for BringToFront, and catches Ctrl shortcuts for cycling and
 * closing tabs. BuildDocTabs creates a hidden tab strip with an open button and a menu of all
 * documents, keeping references in fields for later updates.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace Norsavio;

public partial class MainWindow
{
    void InitTabs()
    {
        PropertyChanged += (_, e) =>
        {
            if (e.Property == WindowStateProperty && WindowState != WindowState.Minimized) _lastShownState = WindowState;
        };
        // The tunnel phase lets the window see these keys before the focused control; marking them
        // handled stops them going further, so Ctrl+F4 closes only the tab.
        AddHandler(KeyDownEvent, (_, e) =>
        {   // bei offenen Tabs: Strg+Tab / Strg+Bild↓/Bild↑ wechseln, Strg+F4 schließt den Tab (nicht das Fenster darunter)
            if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
            bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            if (e.Key == Key.Tab) { CycleTab(shift ? -1 : 1); e.Handled = true; }
            else if (e.Key == Key.PageDown && !shift) { CycleTab(1); e.Handled = true; }
            else if (e.Key == Key.PageUp && !shift) { CycleTab(-1); e.Handled = true; }
            else if (e.Key == Key.F4 && !shift) { if (_cur != null) _ = CloseTab(_cur); e.Handled = true; }
        }, RoutingStrategies.Tunnel);
    }
    Control BuildDocTabs()
    {
        _tabStrip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Bottom };
        var plus = new Button { Content = "+", Classes = { "dtplus" }, VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(plus, MacLayout ? "Öffnen (⌘O)" : "Öffnen (Strg+O)");
        plus.Click += Open_Click;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Children = { _tabStrip, plus } };
        // Tabs that overflow scroll without a visible bar; the ⌄ menu lists every open document.
        _tabScroll = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = row };
        _tabMore = new Button { Content = "⌄", Classes = { "dtmore" }, VerticalAlignment = VerticalAlignment.Center };
        Avalonia.Controls.ToolTip.SetTip(_tabMore, "Alle geöffneten Dokumente");
        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        // The menu is rebuilt both when it opens and on click, so it always reflects the current
        // tabs.
        flyout.Opening += (_, _) => FillTabMenu(flyout);
        _tabMore.Click += (_, _) => FillTabMenu(flyout);
        _tabMore.Flyout = flyout;
        var dock = new DockPanel();
        DockPanel.SetDock(_tabMore, Dock.Right);
        dock.Children.Add(_tabMore);
        dock.Children.Add(_tabScroll);
        // The bar starts hidden.
        _tabBar = new Border { Classes = { "doctabs" }, Child = dock, IsVisible = false };
        return _tabBar;
    }
}
