/*
 * Event handlers and helpers for the main window. Activation saves the window placement, and
 * resizing the viewport refits the page in single-page mode. Avalonia menu items are mirrored into
 * native menu entries that stay in sync with their source. Menu items for account status, sign-in
 * and sign-out are shown or hidden from a state value. Smaller helpers flatten per-page
 * highlights, summarise a document's page count and orientation, and record estimate entries.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Norsavio.Core;

namespace Norsavio;

public partial class MainWindow : Window
{
    private void OnActivated(object? sender, EventArgs e)
    {
        SaveWindowPlacement();
    }

    /// <summary>
    /// Recursively mirrors an Avalonia menu item as a native entry. Non-MenuItem objects become
    /// separators, and underscores are stripped from the header. Visibility and enabled changes on
    /// the source keep the native entry in sync. An item with children gets a submenu; a leaf
    /// forwards its click by raising ClickEvent on the source item.
    /// </summary>
    static NativeMenuItemBase MkNative(object o)
    {
        if (o is not MenuItem mi) return new NativeMenuItemSeparator();
        string h = (mi.Header as string ?? "").Replace("_", "");
        var n = new NativeMenuItem(h) { IsVisible = mi.IsVisible, IsEnabled = mi.IsEnabled };
        var gg = mi.InputGesture;
        // Gestures with no key or with Space are skipped. Control is swapped for Meta, so
        // Ctrl+Shift+S becomes Meta+Shift+S.
        if (gg is not null && gg.Key != Key.None && gg.Key != Key.Space)
            n.Gesture = new KeyGesture(gg.Key, gg.KeyModifiers.HasFlag(KeyModifiers.Control) ? (gg.KeyModifiers & ~KeyModifiers.Control) | KeyModifiers.Meta : gg.KeyModifiers);
        mi.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.IsVisibleProperty) n.IsVisible = mi.IsVisible;
            else if (e.Property == InputElement.IsEnabledProperty) n.IsEnabled = mi.IsEnabled;
        };
        if (mi.ItemCount > 0)
        {
            var sub = new NativeMenu();
            foreach (var x in mi.Items) if (x is not null) sub.Items.Add(MkNative(x));
            n.Menu = sub;
        }
        else
            n.Click += (_, _) => mi.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        return n;
    }

    private void OnSzCh(object? sender, EventArgs e)
    {
        if (!_singlePage || _pages.Count == 0) return;
        double vw = Viewer.Viewport.Width, vh = Viewer.Viewport.Height;
        if (vw <= 0 || vh <= 0) return;
        // Refits only if a dimension changed by at least one pixel. For example, 800.4 to 800.9 is
        // ignored.
        if (Math.Abs(vw - _singleVw) < 1 && Math.Abs(vh - _singleVh) < 1) return;
        _singleVw = vw; _singleVh = vh;
        FitPage();
    }

    private void mkSignInClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => MkSignInFromUi();
    private void mkSignOutClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => MkSignOutFromUi();
    private void feedbackClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => FeedbackFromUi();
    private void mkSignIn(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => MkSignInFromUi();
    private void mkSignOut(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => MkSignOutFromUi();
    private void feedback(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => FeedbackFromUi();

    static void ApplyMkUi(MenuItem? statusItem, MenuItem? login, MenuItem? logout, ref MkUiState s)
    {
        // The status line shows for a signed-in account and for pro without sign-in.
        bool showStatus = s.signed || s.pro;
        if (statusItem != null)
        {
            statusItem.Header = s.status;
            // The status stays hidden when the text is empty, even if the account is signed in.
            statusItem.IsVisible = showStatus && !string.IsNullOrEmpty(s.status);
        }
        if (login != null)
        {
            login.Header = "Anmelden";
            login.IsVisible = !s.signed;
        }
        if (logout != null)
        {
            logout.Header = "Abmelden";
            logout.IsVisible = s.signed;
        }
    }

    static void FlattenHighlights(Dictionary<int, List<Core.Rect>> d, ref HlAll s)
    {
        // Appends one (page, rect) pair per rectangle in dictionary order, adding to whatever
        // s.all already holds.
        foreach (var (k, v) in d) foreach (var r in v) s.all.Add((k, r));
    }

    void CloseTabClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { if (_cur != null) CloseTab(_cur); }

    /// <summary>
    /// Returns "-" without bytes and "?" if opening or reading fails. Otherwise it returns the page
    /// count plus Q when page 0 is wider than tall, else H. A 12-page 595×842 file gives "12pH".
    /// </summary>
    static string PageCountAndOrientation(DocState d)
    {
        if (d.Bytes == null) return "-";
        try
        {
            using var e = new PdfEngine(d.Bytes);
            var (w, h) = e.PageSize(0);
            return $"{e.PageCount}p{(w > h ? 'Q' : 'H')}";
        }
        catch { return "?"; }
    }

    void AddEstFile(string n, int pages, long size, long max)
    {
        // Every page is given the maximum size, so with 3 pages and max 500 PageSizes is
        // [500,500,500].
        _estFiles.Add(new EstUiFile { Name = n, Size = size, Pages = pages, MaxPage = max, PageSizes = Enumerable.Repeat(max, pages).ToArray() });
    }
}
